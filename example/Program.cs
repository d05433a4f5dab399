/*
 * Sends or drains a named queue from the command line: the first argument picks "send" or,
 * otherwise, receive; the second names the 8192-byte queue; later arguments are written as UTF-8.
 */
using System;
using System.Text;
using TELVAREX;

class Program
{
    static void Main(String[] args)
    {
        SharedMemory queue = new SharedMemory(args[1], 8192);
        if (args[0] == "send")
        {
            for (int i = 2; i < args.Length; i++)
            {
                IPC.IPCErrorCodes result = queue.WriteBytes(Encoding.UTF8.GetBytes(args[i]));
                Console.WriteLine(result + " " + queue.NumberOfElements());
            }
        }
        else
        {
            Byte[] message;
            // Reading stops at the first null, which the tests treat as an empty queue.
            while ((message = queue.ReadBytes()) != null)
                Console.WriteLine(Encoding.UTF8.GetString(message));
        }
    }
}
