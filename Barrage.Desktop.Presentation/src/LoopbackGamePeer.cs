using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Barrage.Desktop.Presentation;

public static class LoopbackGamePeer
{
    public static bool Matches(int clientPort, int serverPort, int pid)
    {
        if (!OperatingSystem.IsWindows() || clientPort is < 1 or > 65535 || pid <= 0) return false;
        int size = 0;
        // The sizing call must report 122 and a size large enough to hold the leading row count.
        if (GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 5, 0) != 122U || size < 4) return false;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(buffer, ref size, false, 2, 5, 0) != 0) return false;
            int rows = Marshal.ReadInt32(buffer);
            // Rejects a row count that would read past the buffer, since each row is 24 bytes.
            if (rows < 0 || rows > (size - 4) / 24) return false;
            for (int i = 0; i < rows; i++)
            {
                var row = IntPtr.Add(buffer, 4 + (i * 24));
                // Row fields at offsets 0, 4, 8, 12, 16 and 20 are state, local address, local
                // port, remote address, remote port and process ID.
                if (Marshal.ReadInt32(row) == 5 &&
                    Marshal.ReadInt32(row, 20) == pid &&
                    Marshal.ReadInt32(row, 4) == 0x0100007F &&
                    Marshal.ReadInt32(row, 12) == 0x0100007F &&
                    Port(row, 8) == clientPort && Port(row, 16) == serverPort)
                    return true;
            }
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Ports are stored in network byte order, so they are byte-swapped before comparison.
    /// </summary>
    static ushort Port(IntPtr row, int offset) =>
        BinaryPrimitives.ReverseEndianness((ushort)Marshal.ReadInt16(row, offset));

    [DllImport("iphlpapi.dll")]
    static extern uint GetExtendedTcpTable(IntPtr buffer, ref int size, bool order,
        int family, int tableClass, uint reserved);
}
