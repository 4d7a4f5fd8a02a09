/*
 * Formats text through the C runtime's printf family by building, in managed code, the argument
 * block that a C va_list points to. A caller passes a format string and values that convert
 * implicitly to VA_Item; sprintf wraps them in a VA_List, which allocates one unmanaged block and
 * has each item write itself into its own slot. The same block is passed first to _vscprintf to
 * measure the output and then to vsprintf_s to produce it. Disposing the VA_List frees any
 * per-item unmanaged memory, such as copied strings, and then the block itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace NativeCLibrary
{
    public static class stdio
    {
        [DllImport("msvcrt.dll", EntryPoint = "vsprintf_s", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dll_vsprintf_s([In, Out] StringBuilder buffer,
                                                   int bufferSize,
                                                   [In, MarshalAs(UnmanagedType.LPStr)] string fmt,
                                                   IntPtr va_list);
        [DllImport("msvcrt.dll", EntryPoint = "_vscprintf", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dll_vscprintf([In, MarshalAs(UnmanagedType.LPStr)] string fmt,
                                                  IntPtr va_list);

        /// <summary>
        /// With no arguments the format string comes back as it is and is never parsed by the C
        /// runtime; a null args array makes the LINQ Any call throw.
        /// </summary>
        public static string sprintf(string fmtString, params VA_Item[] args)
        {
            if(!args.Any())
            {
                return fmtString;
            }

            // The using block frees the unmanaged block and all string copies even when
            // FormatException is thrown below.
            using(var va_list = new VA_List(args))
            {
                // _vscprintf returns the character count without the terminator, so one is added;
                // for "%d" with 42 it returns 2 and the buffer gets capacity 3.
                int requiredLength = dll_vscprintf(fmtString, va_list) + "\0".Length;
                StringBuilder buffer = new StringBuilder(requiredLength);
                // The va_list pointer is passed by value, so the second call reads the arguments
                // from the start of the block again; a negative result signals a formatting
                // failure.
                if (dll_vsprintf_s(buffer, requiredLength, fmtString, va_list) < 0)
                {
                    throw new FormatException("Fehler bei Aufruf von vsprintf_s(" + fmtString + ", args)");
                }
                return buffer.ToString();
            }
        }

        /// <summary>
        /// This builds an argument block for the va_list of the Microsoft x86/x64 C runtime.
        /// Each item is written at the start of its own slot, which is at least the size of a pointer,
        /// matching the slot layout of the C va_list.
        /// </summary>
        private class VA_List : IDisposable
        {
            /// <summary>
            /// Keeps the items so Dispose can free their own unmanaged memory after the block is
            /// freed.
            /// </summary>
            private List<VA_Item> UnmanagedArrayItems { get; }
            public IntPtr UnmanagedArray { get; }
            private bool IsDisposed = false;

            public VA_List(VA_Item[] args)
            {
                UnmanagedArrayItems = new List<VA_Item>();

                // The buffer size is the sum of the slot sizes. An empty args array would allocate
                // zero bytes, but sprintf returns earlier in that case.
                UnmanagedArray = Marshal.AllocHGlobal(args.Sum(item => Math.Max(item.NumOfBytes, IntPtr.Size)));
                // Byte offset of the next slot. On 64-bit, the arguments (int 5, "abc", double
                // 2.5) go to offsets 0, 8 and 16 in a 24-byte block; on 32-bit they go to 0, 4 and
                // 8 in a 16-byte block.
                var destPtr = 0;

                foreach (var arg in args)
                {
                    arg.Write(UnmanagedArray + destPtr);
                    UnmanagedArrayItems.Add(arg);
                    // Each slot is at least pointer-sized, so a 4-byte int still takes 8 bytes on
                    // 64-bit.
                    destPtr += Math.Max(arg.NumOfBytes, IntPtr.Size);
                }
            }

            /// <summary>
            /// Reads the value back through the item's own Read, not from the block.
            /// </summary>
            public object this[int i] => UnmanagedArrayItems[i].Read();

            public void Dispose()
            {
                // The flag stops a second Dispose from freeing the same memory twice.
                if (IsDisposed)
                    return;

                foreach (var item in UnmanagedArrayItems)
                {
                    item.Dispose();
                }
                Marshal.FreeHGlobal(UnmanagedArray);

                IsDisposed = true;
            }
            
            /// <summary>
            /// Lets a VA_List be passed directly where the imported functions expect the va_list
            /// IntPtr.
            /// </summary>
            public static implicit operator IntPtr(VA_List va_list) => va_list.UnmanagedArray;
        }

        /// <summary>
        /// NumOfBytes is the width an item writes into its slot. UnmanagedValue holds memory the
        /// item allocated for itself, which Dispose frees.
        /// </summary>
        public abstract class VA_Item : IDisposable
        {
            public int NumOfBytes { get; }
            protected IntPtr UnmanagedValue { get; set; } = IntPtr.Zero;


            public VA_Item(int numOfBytes)
            {
                NumOfBytes = numOfBytes;
            }

            public abstract void Write(IntPtr destPtr);
            public abstract object Read();

            /// <summary>
            /// Clearing the pointer after freeing makes a repeated Dispose do nothing.
            /// </summary>
            public void Dispose()
            {
                if (UnmanagedValue != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(UnmanagedValue);
                    UnmanagedValue = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Narrow integers are promoted to int, and float goes to double, matching the C
            /// promotions for variadic calls.
            /// </summary>
            public static implicit operator VA_Item(byte value) => new VA_I32(value);
            public static implicit operator VA_Item(ushort value) => new VA_I32(value);
            public static implicit operator VA_Item(short value) => new VA_I32(value);
            /// <summary>
            /// uint keeps its own item type, so values above int.MaxValue keep their bit pattern
            /// for %u.
            /// </summary>
            public static implicit operator VA_Item(uint value) => new VA_UI32(value);
            public static implicit operator VA_Item(int value) => new VA_I32(value);
            public static implicit operator VA_Item(float value) => new VA_F64(value);
            public static implicit operator VA_Item(double value) => new VA_F64(value);
            public static implicit operator VA_Item(string value) => new VA_String(value);
        }

        private sealed class VA_U8 : VA_Item
        {
            private byte ManagedValue { get; }

            public VA_U8(byte value) : base(sizeof(byte))
            {
                ManagedValue = value;
            }

            public override void Write(IntPtr destPtr)
            {
                Marshal.Copy(new byte[] { ManagedValue }, 0, destPtr, 1);
            }
            public override object Read()
            {
                if (UnmanagedValue == IntPtr.Zero)
                    return null;

                return Marshal.ReadByte(UnmanagedValue);
            }
        }

        private sealed class VA_UI16 : VA_Item
        {
            private ushort ManagedValue { get; }

            public VA_UI16(ushort value) : base(sizeof(ushort))
            {
                ManagedValue = value;
            }

            public override void Write(IntPtr destPtr)
            {
                // Marshal.Copy has no ushort overload, so the value is reinterpreted as short with
                // the same bits.
                Marshal.Copy(new short[] { (short)ManagedValue }, 0, destPtr, 1);
            }
            public override object Read()
            {
                if (UnmanagedValue == IntPtr.Zero)
                    return null;

                return (ushort)Marshal.ReadInt16(UnmanagedValue);
            }
        }

        private sealed class VA_I16 : VA_Item
        {
            private short ManagedValue { get; }

            public VA_I16(short value) : base(sizeof(short))
            {
                ManagedValue = value;
            }

            public override void Write(IntPtr destPtr)
            {
                Marshal.Copy(new short[] { ManagedValue }, 0, destPtr, 1);
            }

            public override object Read()
            {
                if (UnmanagedValue == IntPtr.Zero)
                    return null;

                return Marshal.ReadInt16(UnmanagedValue);
            }
        }

        private sealed class VA_UI32 : VA_Item
        {
            private uint ManagedValue { get; }

            public VA_UI32(uint value) : base(sizeof(uint))
            {
                ManagedValue = value;
            }

            public override void Write(IntPtr destPtr)
            {
                // Marshal.Copy has no uint overload, so the bits are copied through an int.
                Marshal.Copy(new int[] { (int)ManagedValue }, 0, destPtr, 1);
            }

            public override object Read()
            {
                if (UnmanagedValue == IntPtr.Zero)
                    return null;

                return (uint)Marshal.ReadInt32(UnmanagedValue);
            }
        }

        private sealed class VA_I32 : VA_Item
        {
            private int ManagedValue { get; }

            public VA_I32(int value) : base(sizeof(uint))
            {
                ManagedValue = value;
            }

            public override void Write(IntPtr destPtr)
            {
                Marshal.Copy(new int[] { ManagedValue }, 0, destPtr, 1);
            }

            public override object Read()
            {
                if (UnmanagedValue == IntPtr.Zero)
                    return null;

                return Marshal.ReadInt32(UnmanagedValue);
            }
        }

        private sealed class VA_F64 : VA_Item
        {
            private double ManagedValue { get; }

            public VA_F64(double value) : base(sizeof(double))
            {
                ManagedValue = value;
            }

            public override void Write(IntPtr destPtr)
            {
                Marshal.Copy(new double[] { ManagedValue }, 0, destPtr, 1);
            }

            public override object Read()
            {
                if (UnmanagedValue == IntPtr.Zero)
                    return null;

                return Marshal.ReadInt64(UnmanagedValue);
            }
        }

        private sealed class VA_String : VA_Item
        {
            /// <summary>
            /// The slot holds only the address of the string copy, so the item is pointer-sized.
            /// </summary>
            public VA_String(string value) : base(IntPtr.Size)
            {
                // The string is copied to unmanaged ANSI memory as soon as the item is created,
                // and it stays there until Dispose.
                UnmanagedValue = Marshal.StringToHGlobalAnsi(value);
            }

            public override void Write(IntPtr destPtr)
            {
                // The address of the ANSI copy goes into the slot, which a %s conversion
                // dereferences.
                Marshal.Copy(new IntPtr[] { UnmanagedValue }, 0, destPtr, 1);
            }

            public override object Read()
            {
                if (UnmanagedValue == IntPtr.Zero)
                    return null;

                return Marshal.PtrToStringAuto(UnmanagedValue);
            }
        }
    }
}
