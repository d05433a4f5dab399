/*
 * xUnit tests that drive SharedMemory through its public calls, each on a queue named by a fresh
 * GUID so that tests never share a mapping. Byte patterns check order and content, and small sizes
 * force the full and wrapping cases. Linux /proc listings check that a dropped queue releases its
 * mapping and descriptor. The example program runs as two processes to pass messages between them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using TELVAREX;
using Xunit;

public class SharedMemoryTests
{
    /// <summary>
    /// Sized as the 100-byte queue header plus three times 512 bytes; the tests expect it to take
    /// 900 bytes but refuse 1500.
    /// </summary>
    const int threeBlockQueue = 100 + 3 * 512;

    static SharedMemory NewQueue(int queueSize)
    {
        return new SharedMemory(Guid.NewGuid().ToString(), queueSize);
    }

    static Byte[] Message(int length)
    {
        // Each byte is its index modulo 251, so bytes shifted by anything other than a multiple of
        // 251 no longer match.
        return Enumerable.Range(0, length).Select(i => (Byte)(i % 251)).ToArray();
    }

    [Fact]
    public void SendsAndReceivesAMessage()
    {
        SharedMemory queue = NewQueue(4096);
        Assert.Equal(IPC.IPCErrorCodes.SUCCESS, queue.WriteBytes(Encoding.UTF8.GetBytes("hello")));
        Assert.Equal("hello", Encoding.UTF8.GetString(queue.ReadBytes()));
        Assert.Null(queue.ReadBytes());
    }

    [Fact]
    public void ALongMessageComesBackWholeAndInOrderBetweenShorterOnes()
    {
        SharedMemory queue = NewQueue(4096);
        Byte[] longMessage = Message(1000);
        queue.WriteBytes(Message(10));
        queue.WriteBytes(longMessage);
        queue.WriteBytes(Message(20));
        Assert.Equal(Message(10), queue.ReadBytes());
        Assert.Equal(longMessage, queue.ReadBytes());
        Assert.Equal(Message(20), queue.ReadBytes());
    }

    [Fact]
    public void NumberOfElementsCountsBlocks()
    {
        SharedMemory queue = NewQueue(4096);
        queue.WriteBytes(Message(1000));
        // One 1000-byte message is expected to count as three elements, and reading it is expected
        // to remove all three.
        Assert.Equal(3, queue.NumberOfElements());
        queue.ReadBytes();
        Assert.Equal(0, queue.NumberOfElements());
    }

    [Fact]
    public void TheRingWrapsPastItsEnd()
    {
        SharedMemory queue = NewQueue(threeBlockQueue);
        queue.WriteBytes(Message(500));
        queue.ReadBytes();
        // After 500 bytes are written and read, a 900-byte write into the small queue must still
        // succeed. Reversing the bytes makes any mix-up with earlier data show.
        Byte[] wrapping = Message(900).Reverse().ToArray();
        Assert.Equal(IPC.IPCErrorCodes.SUCCESS, queue.WriteBytes(wrapping));
        Assert.Equal(wrapping, queue.ReadBytes());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(100)]
    public void ASecondOpenerJoinsTheQueueWithoutResettingIt(int nameLengthAdded)
    {
        // Adding 100 letters makes the name 136 bytes, beyond the 84 that QueueHeader keeps.
        String name = Guid.NewGuid().ToString() + new String('n', nameLengthAdded);
        SharedMemory first = new SharedMemory(name, 4096);
        first.WriteBytes(Message(30));
        SharedMemory second = new SharedMemory(name, 4096);
        Assert.Equal(Message(30), second.ReadBytes());
        Assert.Equal(0, first.NumberOfElements());
    }

    [Fact]
    public void ClearDropsEverythingWaiting()
    {
        SharedMemory queue = NewQueue(4096);
        queue.WriteBytes(Message(10));
        queue.WriteBytes(Message(1000));
        queue.Clear();
        Assert.Equal(0, queue.NumberOfElements());
        Assert.Null(queue.ReadBytes());
    }

    [Fact]
    public void WriteBytesRefusesWhatTheQueueCannotTake()
    {
        SharedMemory queue = NewQueue(threeBlockQueue);
        // Expected results: an empty array gives QUEUEFULL, 1500 bytes gives DATATOOLARGE, and
        // null gives EXCEPTIONCHECKSTATUS. After 900 bytes, 500 more are refused but 400 fit, for
        // three elements.
        Assert.Equal(IPC.IPCErrorCodes.QUEUEFULL, queue.WriteBytes(new Byte[0]));
        Assert.Equal(IPC.IPCErrorCodes.DATATOOLARGE, queue.WriteBytes(Message(1500)));
        Assert.Equal(IPC.IPCErrorCodes.EXCEPTIONCHECKSTATUS, queue.WriteBytes(null));
        Assert.Equal(IPC.IPCErrorCodes.SUCCESS, queue.WriteBytes(Message(900)));
        Assert.Equal(IPC.IPCErrorCodes.QUEUEFULL, queue.WriteBytes(Message(500)));
        Assert.Equal(IPC.IPCErrorCodes.SUCCESS, queue.WriteBytes(Message(400)));
        Assert.Equal(3, queue.NumberOfElements());
    }

    [Fact]
    public void AQueueThatCannotBeMappedIsNotOpened()
    {
        Assert.Throws<IOException>(() => NewQueue(0));
    }

    static String[] Uses(String name)
    {
        // Lists memory-map lines and open descriptor targets of this process that mention the
        // name. Entries that are not links give an empty string.
        return File.ReadAllLines("/proc/self/maps")
            .Concat(Directory.GetFiles("/proc/self/fd").Select(f => new FileInfo(f).LinkTarget ?? ""))
            .Where(line => line.Contains(name)).ToArray();
    }

    /// <summary>
    /// Kept out of line so that no reference to the queue survives in the caller's frame when the
    /// test collects garbage. One map line and one descriptor are expected while the queue is
    /// alive.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void OpenAndDrop(String name)
    {
        new SharedMemory(name, 4096);
        Assert.Equal(2, Uses(name).Length);
    }

    [Fact]
    public void TheFinalizerUnmapsTheViewAndClosesTheHandle()
    {
        String name = Guid.NewGuid().ToString();
        OpenAndDrop(name);
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.Empty(Uses(name));
    }

    static String Example(params String[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "example.dll") }.Concat(args));
        start.RedirectStandardOutput = true;
        using (Process process = Process.Start(start))
        {
            // Output is read to the end before waiting, so a child that fills the pipe cannot
            // block both processes.
            String output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void AMessageSentByOneProcessIsReceivedWholeByAnother()
    {
        String name = Guid.NewGuid().ToString();
        String longText = new String('x', 999) + "y";
        // The counts show hello as one element and the 1000-character text as three more. The
        // receiver, started after the sender exits, expects both messages with Linux line endings.
        Assert.Equal("SUCCESS 1\nSUCCESS 4\n", Example("send", name, "hello", longText));
        Assert.Equal("hello\n" + longText + "\n", Example("receive", name));
    }
}
