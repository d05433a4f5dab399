/*
 * Keeps a fixed-size ring queue of byte messages in a named memory mapping backed by the paging
 * file, which other processes can open under the same name. The mapping begins with a 100-byte
 * queue header that holds the read offset, the write offset and a block count. Fixed 512-byte
 * blocks follow, each a 40-byte element header plus up to 472 data bytes. WriteBytes spreads a
 * message over as many blocks as it needs, and ReadBytes joins one message back together by
 * following the Split flags. Each queue operation first reloads the shared header into qHeader,
 * and when it changes the queue it writes the header back only after all blocks are done.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;
namespace TELVAREX
{
    public class SharedMemory
    {
        /// <summary>
        /// Local copy of the shared queue header; it goes stale between calls, so each operation
        /// calls ReadHeader before using it.
        /// </summary>
        QueueHeader qHeader;
        /// <summary>
        /// Scratch element header shared by ReadElementHeader, WriteElementHeader and the read and
        /// write loops; it describes the block currently being handled.
        /// </summary>
        ElementHeader eHeader;
        int headerSize = 100;
        int intMapHandle = 0;
        int mapSize = 0;
        IntPtr objMapViewPointer = IntPtr.Zero;
        /// <summary>
        /// Every block takes a full 512 bytes whether filled or not, so after its 40 header bytes
        /// it carries at most 472 data bytes (dataBlockSize, set in InitMemory).
        /// </summary>
        int blockSize = 512;
        int elementHeaderSize = 40;
        int dataBlockSize = 0;

        public SharedMemory(String name, int queueSize)
        {
            // The Global\ prefix places the mapping in the global kernel namespace, so processes
            // in other sessions reach the same object.
            name = @"Global\" + name;
            try
            {
                this.InitMemory(name, queueSize);
            }
            catch (Exception)
            {
                throw;
            }
        }

        ~SharedMemory()
        {
            // The view is unmapped before the handle is closed; the pointer stays zero if
            // MapViewOfFile failed or was never reached.
            if (!object.Equals(objMapViewPointer, IntPtr.Zero))
            {
                ApiHelper.UnmapViewOfFile(objMapViewPointer);
            }
            IntPtr pIntMapHandle = new IntPtr(intMapHandle);
            uint handflags;
            // GetHandleInformation succeeds only for an open handle, which keeps CloseHandle from
            // running on 0 when CreateFileMapping failed.
            Boolean returnvalue = ApiHelper.GetHandleInformation(pIntMapHandle, out handflags);
            if (returnvalue)
            {
                ApiHelper.CloseHandle(pIntMapHandle);
            }
        }



        void InitMemory(String name, int queueSize)
        {
            dataBlockSize = blockSize - elementHeaderSize;

            ApiHelper.SECURITY_DESCRIPTOR sd = new ApiHelper.SECURITY_DESCRIPTOR();
            Int32 returnvalue = ApiHelper.InitializeSecurityDescriptor(ref sd, 1);
            if (returnvalue == 0)
                throw new Exception("InitializeSecurityDescriptor failed with error code " + ApiHelper.GetLastError());

            // A DACL that is present but null puts no access restriction on the mapping, so
            // processes under other accounts can open it.
            IntPtr nullDACL = IntPtr.Zero;
            returnvalue = ApiHelper.SetSecurityDescriptorDacl(ref sd, 1, nullDACL, 0);
            if (returnvalue == 0)
                throw new Exception("SetSecurityDescriptorDacl failed with error code " + ApiHelper.GetLastError());
            if (System.Environment.OSVersion.Version.Major >= 6) // Vista and Windows 2008
            {
                Int32 ret = 0;
                IntPtr strSD = IntPtr.Zero;
                // The SDDL string gives a low mandatory integrity label with no-write-up; its SACL
                // is copied into sd so low-integrity processes can also write to the mapping.
                returnvalue = ApiHelper.ConvertStringSecurityDescriptorToSecurityDescriptor("S:(ML;;NW;;;LW)",
                     1,
                     ref strSD,
                     ref ret);
                if (returnvalue == 0)
                    throw new Exception("ConvertStringSecurityDescriptorToSecurityDescriptor failed with error code " + ApiHelper.GetLastError());

                IntPtr sacl = IntPtr.Zero;
                // ret is reused for both the present and defaulted flags; only the SACL pointer is
                // used afterwards.
                returnvalue = ApiHelper.GetSecurityDescriptorSacl(strSD, ref ret, ref sacl, ref ret);

                if (returnvalue == 0)
                    throw new Exception("GetSecurityDescriptorSacl failed with error code " + ApiHelper.GetLastError());



                returnvalue = ApiHelper.SetSecurityDescriptorSacl(ref sd, 1, sacl, 0);
                if (returnvalue == 0)
                    throw new Exception("SetSecurityDescriptorSacl failed with error code " + ApiHelper.GetLastError());
            }



            ApiHelper.SECURITY_ATTRIBUTES sa = new ApiHelper.SECURITY_ATTRIBUTES();
            sa.nLength = Marshal.SizeOf(sa);
            sa.bInheritHandle = 0;
            sa.lpSecurityDescriptor = ApiHelper.VarPtr(sd);




            // A file handle of -1 makes CreateFileMapping back the mapping with the paging file
            // instead of a disk file.
            IntPtr pFileHandle = new IntPtr(-1);

            // If a mapping with this name already exists, CreateFileMapping opens it, and the
            // header check below keeps its contents.
            intMapHandle = ApiHelper.CreateFileMapping(pFileHandle, ref sa, 4, 0, queueSize, ref name);

            if (intMapHandle == 0)
                throw new System.IO.IOException("CreateFileMapping failed with error code " + ApiHelper.GetLastError());

            objMapViewPointer = ApiHelper.MapViewOfFile(intMapHandle, (int)Win32FileMapAccess.FILE_MAP_ALL_ACCESS, 0, 0, queueSize);

            if (object.Equals(objMapViewPointer, IntPtr.Zero))
                throw new System.IO.IOException("MapViewOfFile failed with error code " + ApiHelper.GetLastError());

            // mapSize is the size mapped in this process; the header's QueueSize may come from
            // another process, so WriteBytes checks it against mapSize.
            mapSize = queueSize;


            qHeader = new QueueHeader(name, queueSize);

            byte[] bytes = new byte[headerSize];

            QueueHeader mappedHeader = null;

            // A new paging-file mapping is zero-filled, so parsing either throws or gives a
            // different name, and both cases mean the queue is not yet set up.
            try
            {
                Marshal.Copy(objMapViewPointer, bytes, 0, headerSize);
                mappedHeader = new QueueHeader(bytes);
            }
            catch { }

            // Only a new queue is initialised, with both offsets on the first block after the
            // header; a matching existing queue keeps its pending messages.
            if (mappedHeader == null || mappedHeader.Name != qHeader.Name)
            {
                qHeader.FirstFreeOffset = headerSize;
                qHeader.FirstElementOffset = headerSize;
                WriteHeader();
            }
        }



        /// <summary>
        /// Returns the number of occupied blocks, not messages, so a 1000-byte message counts as 3;
        /// any read failure gives 0.
        /// </summary>
        public int NumberOfElements()
        {
            try
            {
                ReadHeader();
                return qHeader.NumberOfElements;
            }
            catch { }
            return 0;
        }

        void ReadHeader()
        {
            byte[] bytehead = new byte[headerSize];

            Marshal.Copy(objMapViewPointer, bytehead, 0, headerSize);
                 qHeader = new QueueHeader(bytehead);
        }

        /// <summary>
        /// Block starts are valid from the end of the queue header up to the last place a whole
        /// 512-byte block still fits; for a 4096-byte map that range is 100 to 3584.
        /// </summary>
        void CheckBlockOffset(int offset)
        {
            if (offset < headerSize || offset > mapSize - blockSize)
                throw new System.IO.InvalidDataException("Block offset " + offset + " is outside the mapped queue");
        }

        void ReadElementHeader(int intPosition)
        {
            byte[] bytehead = new byte[elementHeaderSize];
            IntPtr pintPointerPosition = new IntPtr(((long)objMapViewPointer) + intPosition);
            Marshal.Copy(pintPointerPosition, bytehead, 0, elementHeaderSize);
            eHeader = new ElementHeader(bytehead);
        }

        void WriteHeader()
        {
            byte[] bytehead = qHeader.BuildByteHeader();
            Marshal.Copy(bytehead, 0, objMapViewPointer, bytehead.Length);
        }

        void WriteElementHeader(int intPosition)
        {
            byte[] bytehead = eHeader.BuildByteHeader();
            IntPtr pintPointerPosition = new IntPtr(((long)objMapViewPointer) + intPosition);
            Marshal.Copy(bytehead, 0, pintPointerPosition, bytehead.Length);
        }


        /// <summary>
        /// Moves both offsets back to the first block, which drops pending data; errors are
        /// swallowed, so Clear never throws.
        /// </summary>
        public void Clear()
        {
            try
            {
                ReadHeader();
                if (qHeader.NumberOfElements > 0)
                {
                    qHeader.NumberOfElements = 0;
                    qHeader.FirstElementOffset = headerSize;
                    qHeader.FirstFreeOffset = headerSize;
                }
                WriteHeader();
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Returns one whole message, or null when the queue is empty or a block fails validation.
        /// </summary>
        public Byte[] ReadBytes()
        {
            Byte[] data = null;
            int intDataPosition = 0;
            int blockdataSize;
            try
            {
                ReadHeader();
                if (qHeader.NumberOfElements > 0)
                {
                    // The loop goes on while the last block read has Split set and the buffer is
                    // not yet full; a block with Split cleared ends the message.
                    do
                    {

                        CheckBlockOffset(qHeader.FirstElementOffset);
                        ReadElementHeader(qHeader.FirstElementOffset);
                        blockdataSize = eHeader.ElementSize;
                        if (blockdataSize <= 0 || blockdataSize > dataBlockSize)
                            throw new System.IO.InvalidDataException("Invalid element size " + blockdataSize);

                        if (data == null)
                        {
                            // TotalLength sizes the buffer and is read from the first block only;
                            // the mapSize bound stops a corrupt header from forcing a huge
                            // allocation.
                            if (eHeader.TotalLength <= 0 || eHeader.TotalLength > mapSize)
                                throw new System.IO.InvalidDataException("Invalid element length " + eHeader.TotalLength);
                            data = new byte[eHeader.TotalLength];
                        }

                        // Stops blocks whose sizes add up past TotalLength before Marshal.Copy
                        // could write beyond the buffer.
                        if (blockdataSize > data.Length - intDataPosition)
                            throw new System.IO.InvalidDataException("Element size exceeds the message length");

                        IntPtr pPointerPosition = new IntPtr(((long)objMapViewPointer) + qHeader.FirstElementOffset + elementHeaderSize);
                        Marshal.Copy(pPointerPosition, data, intDataPosition, blockdataSize);
                        intDataPosition += blockdataSize;
                        qHeader.NumberOfElements -= 1;

                        qHeader.FirstElementOffset += blockSize;

                        // Wraps when the next block would not fit: with QueueSize 4096, the block
                        // after 3172 would start at 3684 and end at 4196, so reading resumes at
                        // 100.
                        if (qHeader.FirstElementOffset + blockSize > qHeader.QueueSize)
                        {
                            qHeader.FirstElementOffset = headerSize;
                        }
                    }
                    while (eHeader.Split && intDataPosition < eHeader.TotalLength);
                    // Written only after the whole message is copied; if a check throws, the catch
                    // returns null and the shared header still points at the same message.
                    WriteHeader();
                }

            }
            catch (Exception) { data = null; }

            return data;
        }



        /// <summary>
        /// Returns SUCCESS, QUEUEFULL, DATATOOLARGE, or EXCEPTIONCHECKSTATUS when anything throws,
        /// including for null data.
        /// </summary>
        public IPC.IPCErrorCodes WriteBytes(byte[] data)
        {
            IPC.IPCErrorCodes result = IPC.IPCErrorCodes.SUCCESS;

            try
            {
                ReadHeader();
                if (qHeader.QueueSize > mapSize)
                    throw new System.IO.InvalidDataException("Queue size exceeds the mapped size");
                // Empty data, or data longer than the whole queue, is reported as QUEUEFULL.
                if (data.Length == 0 || data.Length > qHeader.QueueSize)
                    return IPC.IPCErrorCodes.QUEUEFULL;

                // The block count is the length divided by 472, rounded up: 1000 bytes gives 2
                // full blocks plus one of 56 bytes, so 3.
                int partialBlock = (data.Length % dataBlockSize == 0) ? 0 : 1;
                int blocksWritten = (data.Length / dataBlockSize) + partialBlock;

                // With QueueSize 4096 this is (4096 - 100) / 512 = 7 blocks.
                int blocksAvailable = (qHeader.QueueSize - headerSize) / blockSize;

                // A message needing more blocks than the whole queue can never fit, while one that
                // exceeds only the free blocks may fit after reads, hence the two codes.
                if (blocksWritten > blocksAvailable)
                {
                    return IPC.IPCErrorCodes.DATATOOLARGE;
                }

                if (blocksWritten > blocksAvailable - qHeader.NumberOfElements)
                {
                    return IPC.IPCErrorCodes.QUEUEFULL;
                }

                if (qHeader.FirstElementOffset == -1)
                    qHeader.FirstElementOffset = headerSize;

                // Every block of the message repeats TotalLength, so the reader can size its
                // buffer from the first block.
                eHeader = new ElementHeader(false, 0);
                eHeader.TotalLength = data.Length;
                int intDataPosition = 0; 
                
                do
                {
                    CheckBlockOffset(qHeader.FirstFreeOffset);

                    // Every block but the last carries 472 bytes with Split set; the last carries
                    // the rest with Split cleared, which is what ends the loop in ReadBytes.
                    if (data.Length - intDataPosition > dataBlockSize)
                    {
                        eHeader.Split = true;
                        eHeader.ElementSize = dataBlockSize;

                        WriteElementHeader(qHeader.FirstFreeOffset);

                        IntPtr pPointerPosition = new IntPtr(((long)objMapViewPointer) + qHeader.FirstFreeOffset + elementHeaderSize);
                        Marshal.Copy(data, intDataPosition, pPointerPosition, dataBlockSize);
                        intDataPosition += dataBlockSize;
                    }
                    else
                    {
                        eHeader.Split = false;
                        eHeader.ElementSize = data.Length - intDataPosition;

                        WriteElementHeader(qHeader.FirstFreeOffset);

                        IntPtr pPointerPosition = new IntPtr(((long)objMapViewPointer) + qHeader.FirstFreeOffset + elementHeaderSize);
                        Marshal.Copy(data, intDataPosition, pPointerPosition, data.Length - intDataPosition);
                        intDataPosition =  data.Length;
                    }

                    // Counted per block, matching the free-space check above and the decrement in
                    // ReadBytes.
                    qHeader.NumberOfElements += 1;

                    qHeader.FirstFreeOffset += blockSize;

                    // Uses the same wrap rule as ReadBytes, so writer and reader step through
                    // block starts in the same order.
                    if (qHeader.FirstFreeOffset + blockSize > qHeader.QueueSize)
                    {
                        qHeader.FirstFreeOffset = headerSize;
                    }
                   
                }
                while (intDataPosition < data.Length);
                // The header is written last, so readers see none of the new blocks until all are
                // copied; an exception before this leaves the shared header unchanged.
                WriteHeader();
            }
            catch (Exception)
            {
                result = IPC.IPCErrorCodes.EXCEPTIONCHECKSTATUS;
            }

            return result;
        }


    }

    /// <summary>
    /// Access flags for MapViewOfFile; FILE_MAP_ALL_ACCESS gives the view read and write access.
    /// </summary>
    [Flags]
    enum Win32FileMapAccess : int
    {
        FILE_MAP_COPY = 0x0001,
        FILE_MAP_WRITE = 0x0002,
        FILE_MAP_READ = 0x0004,
        FILE_MAP_ALL_ACCESS = 0x000F001F
    }
}
