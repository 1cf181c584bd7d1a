/*
 * Reads another process's memory by its id through kernel32 and decodes what it reads. The reads
 * return 2-byte and 4-byte values assembled low byte first, an 8-byte double, or fill a caller's
 * buffer. Each read looks the process up again from ProcessID, disposes it afterwards, and yields
 * 0 or false when ReadProcessMemory fails. MemInfo walks the target's address space region by
 * region with VirtualQueryEx and collects regions into MemoryRegion. Scan finds a byte pattern
 * inside a byte array using a Horspool shift table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BGMHelper
{
    public class AOBScan
    {
        /// <summary>
        /// Id of the target process, set once by the constructor and used by every read to look the
        /// process up again.
        /// </summary>
        protected uint ProcessID;
        
        /// <summary>
        /// Field order and types follow the Win32 layout, so VirtualQueryEx can fill it directly;
        /// Marshal.SizeOf supplies its size as dwLength.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected struct MEMORY_BASIC_INFORMATION
        {
            public IntPtr BaseAddress;
            public IntPtr AllocationBase;
            public uint AllocationProtect;
            // SIZE_T: pointer-sized, so a 64-bit build reads the native layout.
            public IntPtr RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
        }

        [DllImport("kernel32.dll")]
        protected static extern bool ReadProcessMemory(IntPtr hProcess,
          IntPtr lpBaseAddress, byte[] buffer, uint size, out int lpNumberOfBytesRead);

        [DllImport("kernel32.dll")]
        protected static extern Int32 VirtualQueryEx(IntPtr hProcess, IntPtr lpAddress,
     out MEMORY_BASIC_INFORMATION lpBuffer, Int32 dwLength);

        protected List<MEMORY_BASIC_INFORMATION> MemoryRegion { get; set; }

        private IntPtr handle = IntPtr.Zero;


        public AOBScan(uint ProcessID)
        {
            this.ProcessID = ProcessID;
        }

        /// <summary>
        /// MemoryRegion must already hold a list before this is called, because nothing here
        /// creates one. The walk starts at address zero and ends when VirtualQueryEx returns zero.
        /// </summary>
        protected void MemInfo(Process process)
        {
            IntPtr address = IntPtr.Zero;
            while (true)
            {
                MEMORY_BASIC_INFORMATION info = new MEMORY_BASIC_INFORMATION();
                // A return of zero means no region at or above address, which ends the walk.
                Int32 result = VirtualQueryEx(process.Handle, address, out info, Marshal.SizeOf(info));

                if (result == 0)
                {
                    return;
                }

                // A region is kept only when State has bit 0x1000 set and Protect has bit 0x100
                // clear; skipped regions are still stepped over below.
                if ((info.State & 0x00001000) != 0 && (info.Protect & 0x100) == 0)
                    MemoryRegion.Add(info);

                // Advances to the next region, in pointer-sized arithmetic, so a 64-bit address
                // space is walked too.
                address = info.BaseAddress + info.RegionSize;
            }
        }

        /// <summary>
        /// Tries each candidate offset, comparing sFor against sIn from sFor's last byte backwards.
        /// After a mismatch it shifts by the table entry for the sIn byte under sFor's last
        /// position. It returns the first matching offset in sIn, or IntPtr.Zero when none is
        /// found.
        /// </summary>
        protected IntPtr Scan(byte[] sIn, byte[] sFor)
        {
            int[] bmBc = new int[256];
            // This is the last offset at which sFor still fits in sIn; when sFor is longer than
            // sIn it is negative and the search loop never runs.
            int limit = sIn.Length - sFor.Length;
            int scanIndex = 0;
            int sforLast = sFor.Length - 1;

            //Compute shift table
            for (int i = 0; i < 256; i++)
                bmBc[i] = sFor.Length;
            // For sFor {1,2,3}, bmBc[1]=2 and bmBc[2]=1, while every other byte, including 3
            // because the last byte is excluded, shifts by the full length 3.
            for (int i = 0; i < sforLast; i++)
                bmBc[sFor[i]] = sforLast - i;

            //Search from the end of sFor to the beginning
            while (scanIndex <= limit)
            {
                // i counts down while bytes keep matching, so reaching i==0 inside the loop means
                // every byte of sFor matched at scanIndex.
                for (int i = sforLast; sIn[scanIndex + i] == sFor[i]; i--)
                    if (i == 0) 
                        return new IntPtr(scanIndex);
                scanIndex += bmBc[sIn[scanIndex + sforLast]];
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Reads two bytes and joins them low byte first into 0..65535; for example, bytes
        /// 0x34,0x12 give 52 + 18*256 = 4660.
        /// </summary>
        public int GetInt(IntPtr address)
        {
            using Process process = Process.GetProcessById((int)ProcessID);
            if (process.Id == 0) return 0;
            byte[] value = new byte[2];
            int retInt = 0;
            if (ReadProcessMemory(process.Handle, address, value, (uint)value.Length, out _))
            {
                retInt = value[0] + (value[1] * 256);
            }
            return retInt;
        }
        /// <summary>
        /// Joins four bytes low byte first; bytes 1,0,0,0 give 1 and bytes 0,1,0,0 give 256.
        /// </summary>
        public int GetLong(IntPtr address)
        {
            using Process process = Process.GetProcessById((int)ProcessID);
            if (process.Id == 0) return 0;
            byte[] value = new byte[4];
            int retInt = 0;
            if (ReadProcessMemory(process.Handle, address, value, (uint)value.Length, out _))
            {
                retInt = value[0] + (value[1] * 256) + (value[2] * 256 * 256) + (value[3] * 256 * 256 * 256);
            }
            return retInt;
        }

        /// <summary>
        /// Eight bytes are converted by BitConverter in the machine's byte order; a failed read
        /// leaves 0.0.
        /// </summary>
        public double GetDouble(IntPtr address)
        {
            using Process process = Process.GetProcessById((int)ProcessID);
            if (process.Id == 0) return 0;
            byte[] value = new byte[8];
            double retDec = 0.00;
            if (ReadProcessMemory(process.Handle, address, value, (uint)value.Length, out _))
            {
                retDec = BitConverter.ToDouble(value, 0);
            }
            return retDec;
        }

        /// <summary>
        /// The read size is data.Length, and the bytes land in the caller's array; the result is
        /// ReadProcessMemory's success flag.
        /// </summary>
        public bool GetBytes(IntPtr address, ref byte[] data)
        {
            using Process process = Process.GetProcessById((int)ProcessID);
            if (process.Id == 0) return false;
            return ReadProcessMemory(process.Handle, address, data, (uint)data.Length, out _);
        }
    }
}
