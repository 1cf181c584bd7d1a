/*
 * Reads values and raw bytes from another process's memory, given only its process id, and
 * searches a byte buffer for a byte pattern. The constructor only stores the id. GetInt, GetLong,
 * GetDouble and GetBytes each look the process up again with Process.GetProcessById, then read
 * with ReadProcessMemory, giving 0 or false when the read fails. MemInfo walks the process's
 * address space with VirtualQueryEx and appends the kept regions to MemoryRegion, which must
 * already hold a list. Scan works only on bytes that have already been read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace bgm.Common
{
    public class AOBScan
    {
        //https://www.pinvoke.net/default.aspx/kernel32.readprocessmemory
        [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory")]
        protected static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] buffer, uint size, out int lpNumberOfBytesRead);

        /// <summary>
        /// Sequential layout keeps the fields in the order VirtualQueryEx fills them, and
        /// Marshal.SizeOf of this struct is the length passed as dwLength.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected struct MEMORY_BASIC_INFORMATION
        {
            public IntPtr BaseAddress;
            public IntPtr AllocationBase;
            public UInt32 AllocationProtect;
            // SIZE_T: pointer-sized, so a 64-bit build reads the native layout.
            public IntPtr RegionSize;
            public UInt32 State;
            public uint Protect;
            public UInt32 Type;
        }

        [DllImport("kernel32.dll", EntryPoint = "VirtualQueryEx")]
        protected static extern Int32 VirtualQueryEx       (IntPtr  hProcess, IntPtr  lpAddress, out MEMORY_BASIC_INFORMATION lpBuffer, Int32 dwLength);

        protected List<MEMORY_BASIC_INFORMATION> MemoryRegion { get; set; }

        IntPtr handle = IntPtr.Zero;
        protected uint ProcessID;

        public AOBScan(uint ProcessID)
        {
            this.ProcessID = ProcessID;
        }

        /// <summary>
        /// Starts at address zero and queries one region at a time. The walk ends when
        /// VirtualQueryEx returns 0, which happens when there is no region at or past the address
        /// or the query fails.
        /// </summary>
        protected void MemInfo(Process process)
        {
            IntPtr address = new IntPtr();
            while (true)
            {
                MEMORY_BASIC_INFORMATION info = new MEMORY_BASIC_INFORMATION();

                if (VirtualQueryEx(process.Handle, address, out info, Marshal.SizeOf(info)) == 0)
                    break;

                //扫描只需扫描用过的.
                if((info.State & 0x1000)!=0 && (info.Protect & 0x100) ==0)
                    MemoryRegion.Add(info);

                // The next query starts right after this region: base 0x10000 with size 0x3000
                // gives 0x13000.
                address = info.BaseAddress + info.RegionSize;
            }
        }

        /// <summary>
        /// Horspool search that returns the offset of the first occurrence of sFor in sIn as an
        /// IntPtr, or IntPtr.Zero when the pattern never fits.
        /// </summary>
        protected IntPtr Scan(byte[] sIn, byte[] sFor)
        {
            int[] bmBc = new int[256];

            // Preprocessing
            int i = 0, j;
            int m = sFor.Length - 1;

            for (i = 0; i < 256; ++i) bmBc[i] = sFor.Length;

            // The last pattern byte is left out of the table, so every other pattern byte shifts
            // by its distance from the end. For pattern AA BB CC, m is 2, AA shifts 2, BB shifts
            // 1, and every other byte, CC included, shifts 3.
            for (i = 0; i < m; ++i) bmBc[sFor[i]] = m - i;

            //Searching
            j = 0;
            while (j <= sIn.Length - sFor.Length)
            {
                // Compares from the pattern's last byte backwards, and reaching index 0 with every
                // byte equal is a match at j.
                for (i = m; sIn[j + i] == sFor[i]; --i)
                {
                    if (i == 0)
                        return new IntPtr(j);
                }
                // The shift depends only on the buffer byte under the pattern's last position,
                // whichever byte failed to match.
                j += bmBc[sIn[j + m]];
            }

            return IntPtr.Zero;
        }

        public int GetInt(IntPtr address)
        {
            using var process = Process.GetProcessById((int)ProcessID);
            if(process.Id==0) return 0;

            byte[] buffer = new byte[2];

            int result = 0;
            if (ReadProcessMemory(process.Handle, address, buffer, (uint)buffer.Length, out _))
            {
                // Little-endian unsigned 16-bit value in the range 0 to 65535: bytes 34 12 give
                // 0x1234, which is 4660.
                result = buffer[0] + buffer[1] * 0x100;
            }

            return result;
        }

        public int GetLong(IntPtr address)
        {
            using var process = Process.GetProcessById((int)ProcessID);
            if (process.Id == 0) return 0;

            byte[] buffer = new byte[4];

            int result = 0;
            if (ReadProcessMemory(process.Handle, address, buffer, (uint)buffer.Length, out _))
            {
                // Little-endian 32-bit value. A top byte of 0x80 or more wraps in the default
                // unchecked context, so FF FF FF FF gives -1.
                result = buffer[0] + buffer[1] * 0x100 + buffer[2] * 0x100 * 0x100 + buffer[3] * 0x100 * 0x100 * 0x100;
            }

            return result;
        }

        public double GetDouble(IntPtr address)
        {
            using var process = Process.GetProcessById((int)ProcessID);
            if (process.Id == 0) return 0;

            byte[] buffer = new byte[8];

            double result = 0;
            if (ReadProcessMemory(process.Handle, address, buffer, (uint)buffer.Length, out _))
            {
                result = BitConverter.ToDouble(buffer, 0);
            }

            return result;
        }

        public bool GetBytes(IntPtr address, ref byte[] data)
        {
            using var process = Process.GetProcessById((int)ProcessID);
            if (process.Id == 0) return false;

            return ReadProcessMemory(process.Handle, address, data, (uint)data.Length, out _);
        }

    }
}
