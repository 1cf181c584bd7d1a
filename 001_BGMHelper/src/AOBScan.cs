/*
 * Reads integers and doubles out of another process's memory by its id, opening the process again
 * with Process.GetProcessById for each read and passing its handle to ReadProcessMemory. GetInt
 * and GetLong build little-endian values byte by byte, and GetDouble converts eight bytes with
 * BitConverter. The module overload of GetDouble first turns a module name and offset into an
 * address. MemInfo and Scan are protected helpers: MemInfo walks the address space with
 * VirtualQueryEx into MemoryRegion, and Scan finds a byte pattern in a buffer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BGMHelper
{
    /*
     * 内存扫描类
     * 支持：字符串搜索、地址读取
     */
    public class AOBScan
    {
        [DllImport("kernel32.dll")]
        protected static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress
            , Byte[] buffer
            , UInt32 size
            , out int lpNumberOfBytesRead);

        [DllImport("kernel32.dll")]
        protected static extern int VirtualQueryEx(IntPtr hProcess, IntPtr lpAddress
            , out MEMORY_BASIC_INFORMATION lpBuffer
            , int dwLength);

        /// <summary>
        /// VirtualQueryEx fills this through an out parameter, so the field order and sizes must
        /// follow the native structure.
        /// </summary>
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

        protected UInt32 ProcessID;
        IntPtr handle = IntPtr.Zero;

        public AOBScan(UInt32 ProcessID)
        {
            this.ProcessID = ProcessID;
        }

        /// <summary>
        /// MemInfo only appends to this list, so the list must be assigned before MemInfo runs.
        /// </summary>
        protected List<MEMORY_BASIC_INFORMATION> MemoryRegion { get; set; }

        protected void MemInfo(Process process)
        {
            IntPtr address = IntPtr.Zero;
            for (; ; )
            {
                MEMORY_BASIC_INFORMATION mem_basic_info = new MEMORY_BASIC_INFORMATION();
                int result = VirtualQueryEx(process.Handle
                    , address
                    , out mem_basic_info
                    , Marshal.SizeOf(mem_basic_info));
                // VirtualQueryEx returns 0 once the address is past the last region or the query
                // fails, and that ends the walk.
                if (result == 0)
                    break;
                else if ((mem_basic_info.State & 0x1000) != 0
                    && (mem_basic_info.Protect & 0x100) == 0) //判断系统函数
                {
                    // A region is kept only when it is committed (MEM_COMMIT, 0x1000) and is not a
                    // guard page (PAGE_GUARD, 0x100).
                    MemoryRegion.Add(mem_basic_info);
                }
                // The next query starts where this region ends, so regions are visited in
                // ascending address order.
                address = mem_basic_info.BaseAddress + mem_basic_info.RegionSize;
            }
        }

        //这个是 sunday搜索,,好处是速度快
        protected IntPtr Scan(Byte[] sIn, byte[] sFor)
        {
            int k = 0;
            Int32[] skip = new Int32[256];
            Int32 lenFor = sFor.Length - 1;
            //用待查找串长度预置跳跃表
            for (int i = 0; i < 256; i++)
                skip[i] = sFor.Length;

            // The last pattern byte is left out, so every shift is at least 1. For example,
            // pattern AA BB CC gives skip[AA]=2, skip[BB]=1 and 3 for every other byte.
            for (int i = 0; i < lenFor; i++)
                skip[sFor[i]] = lenFor - i;

            while (k <= sIn.Length - sFor.Length)
            {
                // The comparison runs from the last pattern byte backwards, and reaching j == 0
                // with a match means the whole pattern sits at k.
                for (Int32 j = lenFor; sIn[k + j] == sFor[j]; --j)
                    if (j == 0)
                        return new IntPtr(k);
                // The input byte under the pattern's last position chooses the shift.
                k += skip[sIn[k + lenFor]];
            }
            return IntPtr.Zero;
        }


        public Int32 GetInt(IntPtr address)
        {
            using var process = Process.GetProcessById((Int32)ProcessID);
            // GetProcessById throws when no such process is running, so that case reaches the
            // caller as an exception. Only id 0 returns 0 here.
            if (process.Id == 0)
            {
                return 0;
            }

            Int32 rstInt = 0;
            Byte[] buffer = new Byte[2];
            if (ReadProcessMemory(process.Handle, address, buffer, (uint)buffer.Length, out _))
            {
                // This is an unsigned 16-bit little-endian value: bytes 34 12 give 0x1234 = 4660.
                // A failed read leaves 0.
                rstInt = buffer[0] + buffer[1] * 256;
            }
            return rstInt;
        }

        public Int32 GetLong(IntPtr address)
        {
            using var process = Process.GetProcessById((Int32)ProcessID);
            if (process.Id == 0)
            {
                return 0;
            }

            Int32 rstInt = 0;
            Byte[] buffer = new Byte[4];
            if (ReadProcessMemory(process.Handle, address, buffer, (uint)buffer.Length, out _))
            {
                // The bytes are combined with int arithmetic, so in the default unchecked context
                // bytes 00 00 00 80 give int.MinValue, the same as a signed 32-bit read.
                rstInt = buffer[0] + buffer[1] * 256 + buffer[2] * 256 * 256 + buffer[3] * 256 * 256 * 256;
            }
            return rstInt;
        }

        public Double GetDouble(IntPtr address)
        {
            using var process = Process.GetProcessById((Int32)ProcessID);
            if (process.Id == 0)
            {
                return 0;
            }

            Double rstDouble = 0.0;
            Byte[] buffer = new Byte[8];
            if (ReadProcessMemory(process.Handle, address, buffer, (uint)buffer.Length, out _))
            {
                rstDouble = BitConverter.ToDouble(buffer, 0);
            }
            return rstDouble;
        }

        /// <summary>
        /// The double at the base of the process's module (by file name) plus offset; 0 when the
        /// process has no such module.
        /// </summary>
        public Double GetDouble(string module, int offset)
        {
            using var process = Process.GetProcessById((Int32)ProcessID);
            foreach (ProcessModule item in process.Modules)
            {
                if (String.Equals(item.ModuleName, module, StringComparison.OrdinalIgnoreCase))
                {
                    // The offset is relative to the module's load address, so it holds wherever
                    // the module is loaded.
                    return GetDouble(item.BaseAddress + offset);
                }
            }
            return 0;
        }

        /// <summary>
        /// Fills data in place, and its length sets how many bytes are read.
        /// </summary>
        public bool GetBytes(IntPtr address, ref Byte[] data)
        {
            using var process = Process.GetProcessById((Int32)ProcessID);
            if (process.Id == 0)
            {
                return false;
            }

            return ReadProcessMemory(process.Handle, address, data, (uint)data.Length, out _);
        }

    }
}
