using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Tuner.Core;

namespace Tuner.Tests;

/// <summary>
/// Plays the DSP over a pseudo-terminal pair: the program's SerialService holds one end as its
/// SerialPort, the way TryConnect hands it on once WMI has named the port; the test writes frames
/// on the other end and reads what the program sends.
/// </summary>
internal sealed class PseudoDsp : IDisposable
{
    [DllImport("libc", SetLastError = true)]
    private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

    [DllImport("libc", SetLastError = true)]
    private static extern int ptsname_r(int fd, byte[] buf, nuint buflen);

    [DllImport("libc")]
    private static extern int close(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, byte[] buf, nuint count);

    [DllImport("libc", SetLastError = true)]
    private static extern nint write(int fd, byte[] buf, nuint count);

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int poll(ref PollFd fds, nuint nfds, int timeout);

    private static bool _registered;
    private readonly int _master;
    private readonly int _slave;
    private readonly List<byte> _received = new();

    public PseudoDsp()
    {
        if (!_registered)
        {
            _registered = true;
            try
            {
                SerialService.AutoRegisterHandlers();
            }
            catch (ReflectionTypeLoadException e)
            {
                // The Core assembly also holds WPF types, which don't load here; the handlers do,
                // and are registered as AutoRegisterHandlers registers them.
                var handlers = (Dictionary<string, IFrameHandler>)typeof(SerialService)
                    .GetField("_handlers", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
                foreach (var type in e.Types)
                {
                    if (type?.GetCustomAttribute<FrameHandlerAttribute>() is { } attr)
                        handlers[attr.FrameId] = (IFrameHandler)Activator.CreateInstance(type)!;
                }
            }
        }

        if (openpty(out _master, out _slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            throw new InvalidOperationException("openpty failed: " + Marshal.GetLastWin32Error());
        var name = new byte[128];
        ptsname_r(_master, name, (nuint)name.Length);
        var port = new SerialPort(System.Text.Encoding.ASCII.GetString(name).TrimEnd('\0'), 38400, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = 500,
            WriteTimeout = 500
        };
        port.Open();
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
        typeof(SerialService).GetField("_serialPort", flags)!.SetValue(null, port);
        port.DataReceived += (SerialDataReceivedEventHandler)Delegate.CreateDelegate(
            typeof(SerialDataReceivedEventHandler), typeof(SerialService).GetMethod("SerialPort_DataReceived", flags)!);
    }

    /// <summary>A frame as the DSP writes it: header, length, header check, code, data, checksum.</summary>
    public static byte[] Frame(byte header, byte code, params byte[] data)
    {
        int length = data.Length + 2;
        var frame = new List<byte> { header, (byte)(length >> 8), (byte)length, (byte)(header + (length >> 8) + (length & 0xFF)), code };
        frame.AddRange(data);
        int sum = code;
        foreach (var b in data) sum += b;
        frame.Add((byte)sum);
        return frame.ToArray();
    }

    public void Write(byte[] bytes)
    {
        if (write(_master, bytes, (nuint)bytes.Length) != bytes.Length)
            throw new InvalidOperationException("write failed");
    }

    /// <summary>The next frame the program sent, or null when none comes within the timeout.</summary>
    public byte[]? Next(int timeoutMs = 2000)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            if (_received.Count >= 4)
            {
                int total = 4 + ((_received[1] << 8) | _received[2]);
                if (_received.Count >= total)
                {
                    var frame = _received.GetRange(0, total).ToArray();
                    _received.RemoveRange(0, total);
                    return frame;
                }
            }

            var left = (int)(deadline - Environment.TickCount64);
            if (left <= 0) return null;
            var fd = new PollFd { Fd = _master, Events = 1 };
            if (poll(ref fd, 1, left) > 0)
            {
                var buf = new byte[4096];
                var n = read(_master, buf, (nuint)buf.Length);
                for (int i = 0; i < n; i++) _received.Add(buf[i]);
            }
        }
    }

    /// <summary>Waits for a condition that a handler sets on the port's receive thread.</summary>
    public static bool Until(Func<bool> condition, int timeoutMs = 3000)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (!condition())
        {
            if (Environment.TickCount64 > deadline) return false;
            Thread.Sleep(10);
        }
        return true;
    }

    public void Dispose()
    {
        SerialService.Close();
        close(_slave);
        close(_master);
    }
}
