/*
 * Finds the port of a local text web server by reading a four-byte integer from a named
 * shared-memory block. The constructor starts a background loop that reads the block once a second
 * until it holds a non-zero value, then stores it in Port and sets the event that WaitOne callers
 * block on. Port stays zero until then, and Reset clears both and starts the search again.
 */
using Calabash.Common;
using Newtonsoft.Json;
using Plugin.Abstract;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.IO.MemoryMappedFiles;
using System.IO;

namespace Plugin.Services.ObsPlus
{
    [Inject(LifetimeType.Singleton)]
    internal class ObsTextSourcePortService : IObsTextSourcePortService
    {
        public int Port
        {
            private set;
            get;
        }

        private ManualResetEvent resetEvent = new ManualResetEvent(false);
        public ObsTextSourcePortService()
        {
            Port = 0;
            CheckObsPlus();
        }
        public bool WaitOne(TimeSpan? timeSpan = null)
        {
            // A null timeout waits with no limit until a port is found.
            if (!timeSpan.HasValue)
                return resetEvent.WaitOne();
            return resetEvent.WaitOne(timeSpan.Value);
        }

        protected string GetHttpPortShareMemory()
        {
            return "obsplus-text-webserver_PORT";
        }
        public void Reset()
        {
            this.Port = 0;
            resetEvent.Reset();
            CheckObsPlus();
        }
        protected async Task CheckObsPlus()
        {
            await Task.Run(() =>
            {
                WaitForReadHttpPort();
            });
        }
        void WaitForReadHttpPort()
        {
            while(true)
            {
                Port = ReadHttpPortShareMemory();
                if (Port != 0)
                {
                    resetEvent.Set();
                    return ;
                }
                // Waits one second between reads, so a port written later is noticed within about
                // a second.
                Task.Delay(1000).Wait();
            }
        }
        private int ReadHttpPortShareMemory()
        {
            // CreateOrOpen creates the block if no other process has, and a new block reads as
            // zero, so the loop keeps waiting until another process writes a port.
            using (var map = MemoryMappedFile.CreateOrOpen(GetHttpPortShareMemory(), 4))
            {
                using (MemoryMappedViewStream stream = map.CreateViewStream())
                {
                    // BinaryReader reads the first four bytes as a little-endian Int32.
                    return new BinaryReader(stream).ReadInt32();
                }
            }
        }

        public void Dispose()
        {
            resetEvent.Dispose();
        }
    }
}
