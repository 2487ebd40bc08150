/*
 * Finds a USB serial device by its vendor and product IDs among the COM ports, opens it at 38400
 * baud with 8 data bits, no parity and one stop bit, feeds the incoming bytes to a shared frame
 * parser and routes each finished frame to a handler picked by frame ID. AutoRegisterHandlers
 * should run first so that parsed frames have somewhere to go. Connect then starts WMI watchers
 * for COM-port plug and unplug events and attempts a connection right away. All state is static
 * and shared, and _lock guards the open port across connect, send, close and the removal watcher.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Windows; // for Application.Current dispatch

namespace Tuner.Core
{
    public class SerialService
    {
        /// <summary>
        /// The one open port, or null. It is assigned only by TryConnect and cleared only by
        /// ClosePort.
        /// </summary>
        private static SerialPort _serialPort;
        private static readonly object _lock = new object();
        /// <summary>
        /// Both watchers are null until StartMonitoring runs and again after StopMonitoring; a
        /// non-null _arrivalWatcher is what marks monitoring as already started.
        /// </summary>
        private static ManagementEventWatcher _arrivalWatcher;
        private static ManagementEventWatcher _removalWatcher;
        
        // 帧解析器
        private static readonly FrameParser _parser = new FrameParser();
        
        // 帧ID → 处理器映射表
        private static readonly Dictionary<string, IFrameHandler> _handlers = new Dictionary<string, IFrameHandler>();

        /// <summary>
        /// Formats the decimal IDs as four uppercase hex digits, the form they take in the VID_ and
        /// PID_ tokens of a PNPDeviceID.
        /// </summary>
        private static string TargetVidHex => TargetVendorIdDecimal.ToString("X4");
        private static string TargetPidHex => TargetProductIdDecimal.ToString("X4");
        // Hardware-specific IDs (decimal): VID=6790, PID=29987
        private const int TargetVendorIdDecimal = 6790;   // VID_1A86
        private const int TargetProductIdDecimal = 29987; // PID_7523
        /// <summary>
        /// Send splits a frame into writes of at most this many bytes.
        /// </summary>
        private const int MAX_PACKET_SIZE = 192;

        /// <summary>
        /// Pause in milliseconds between the chunks of one frame; there is no pause after the last
        /// chunk.
        /// </summary>
        private const int PACKET_INTERVAL_MS = 3;

        /// <summary>
        /// 初始化方法：在程序启动时调用
        /// </summary>
        public static void AutoRegisterHandlers()
        {
            // 订阅一次帧接收事件
            _parser.OnFrameReceived += ProcessValidFrame;
            // 注册所有 IFrameHandler 实现
            var handlerTypes = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => typeof(IFrameHandler).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);

            // Only concrete types that carry FrameHandlerAttribute are instantiated, each through
            // a parameterless constructor. If two types share a FrameId, the one enumerated later
            // replaces the earlier one.
            foreach (var type in handlerTypes)
            {
                var attr = type.GetCustomAttribute<FrameHandlerAttribute>();
                if (attr != null)
                {
                    var instance = (IFrameHandler)Activator.CreateInstance(type);
                    _handlers[attr.FrameId] = instance;
                }
            }
        }
        /// <summary>
        /// 处理完整有效的帧
        /// </summary>
        private static void ProcessValidFrame(string frameId, byte[] frame)
        {
            // 查找并调用处理器
            if (_handlers.TryGetValue(frameId, out var handler))
            {
                // The handler receives the raw frame bytes and the Repository singleton; a frame
                // whose ID has no registered handler is dropped without notice.
                handler.Handle(frame, Repository.Instance);
            }
        }
        /// <summary>
        /// Returns true only when the instance corresponds to a COM device matching our VID/PID.
        /// </summary>
        private static bool IsTargetDevice(ManagementBaseObject inst)
        {
            try
            {
                if (inst == null) return false;
                // The match is a case-insensitive substring search for both tokens, so any other
                // text in the ID is ignored. Any exception while reading the property yields
                // false.
                var pnp = inst["PNPDeviceID"]?.ToString();
                if (string.IsNullOrEmpty(pnp)) return false;

                string vidToken = $"VID_{TargetVidHex}";
                string pidToken = $"PID_{TargetPidHex}";

                return pnp.IndexOf(vidToken, StringComparison.OrdinalIgnoreCase) >= 0 &&
                       pnp.IndexOf(pidToken, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the PNP device ID for a COM port if it matches our target VID/PID.
        /// </summary>
        private static string GetDevicePnpId(string portName)
        {
            if (string.IsNullOrEmpty(portName)) return null;

            try
            {
                // Escapes backslashes and single quotes so the port name can sit inside the quoted
                // WQL literal. For example, COM3 becomes the pattern %(COM3)%, which matches a
                // caption containing (COM3) but not one containing (COM30), because of the closing
                // parenthesis.
                string safePortName = portName.Replace("\\", "\\\\").Replace("'", "\\'");
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption LIKE '%(" + safePortName + ")%'"))
                {
                    using (var devices = searcher.Get())
                    {
                        foreach (ManagementObject device in devices)
                        {
                            if (IsTargetDevice(device))
                            {
                                // Returns the first matching device's ID. No match and a WMI
                                // failure both give null, which TryConnect treats as not the
                                // target device.
                                return device["PNPDeviceID"]?.ToString();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static bool TryConnect()
        {
            lock (_lock)
            {
                // Returning early when already connected keeps repeated calls from arrival events
                // from opening a second port.
                if (IsConnected) return true;

                var ports = SerialPort.GetPortNames();
                if (ports == null || ports.Length == 0) return false;

                // Ports are tried in the order GetPortNames gives them, and the first target port
                // that opens wins; an open failure, such as a port already in use, moves on to the
                // next port.
                foreach (var p in ports)
                {
                    try
                    {
                        // Check if the port belongs to our target device
                        var pnpId = GetDevicePnpId(p);
                        if (pnpId == null) continue; // skip non-target ports

                        var sp = new SerialPort(p, 38400, Parity.None, 8, StopBits.One)
                        {
                            ReadTimeout = 500,
                            WriteTimeout = 500
                        };
                        sp.Open();
                        if (sp.IsOpen)
                        {
                            _serialPort = sp;
                            // The handler is attached here and detached in ClosePort, so each
                            // opened port has one subscription.
                            _serialPort.DataReceived += SerialPort_DataReceived;
                            return true;
                        }
                    }
                    catch
                    {
                        // try next port
                    }
                }

                return false;
            }
        }

        public static bool IsConnected => _serialPort != null && _serialPort.IsOpen;
        public static string PortName => _serialPort?.PortName;
        public static event Action<string> PortArrived;
        public static event Action<string> PortRemoved;   
        /// <summary>
        /// 初始化连接与监听。
        /// </summary>
        public static void Connect()
        {
            // The state is set to Connecting before any attempt. TryConnect does not change it,
            // and its bool result is ignored here.
            Repository.Instance.ConnectionState = ConnectionState.Connecting;
            // Start monitoring and try immediate connect
            StartMonitoring();
            TryConnect();
        }

        /// <summary>
        /// 主动断开连接与监听并关闭端口。
        /// </summary>
        public static void Disconnect()
        {
            lock (_lock)
            {
                StopMonitoring();
                ClosePort();
                Repository.Instance.ConnectionState = ConnectionState.Disconnected;
                // NeedLoad is set to true here and also when the open port is unplugged.
                Repository.Instance.NeedLoad = true;
            }
        }

        private static void StartMonitoring()
        {
            try
            {
                // A second Connect call keeps the existing watchers instead of creating
                // duplicates.
                if (_arrivalWatcher != null) return;
                // WMI polls every 2 seconds for new PnP entities whose caption contains (COM, so
                // an event can lag the plug-in by up to that interval; the VID/PID filter is
                // applied afterwards in the handler.
                _arrivalWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.Caption LIKE '%(COM%'"));
                _arrivalWatcher.EventArrived += (s, e) =>
                {
                    try
                    {
                        var inst = (ManagementBaseObject)((ManagementBaseObject)e.NewEvent)["TargetInstance"];
                        var pnpId = inst?["PNPDeviceID"]?.ToString();
                        if (string.IsNullOrEmpty(pnpId)) return;

                        // Filter by VID/PID
                        if (!IsTargetDevice(inst)) return;

                        // PortArrived receives the PNP device ID, not a COM port name, and it is
                        // raised before the connect attempt.
                        PortArrived?.Invoke(pnpId);
                        if (!IsConnected)
                        {
                            // A matching device that appears while disconnected triggers a scan of
                            // every port, not just the new one.
                            try { TryConnect(); } catch { }
                        }
                    }
                    catch
                    {
                    }
                };
                _arrivalWatcher.Start();

                _removalWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.Caption LIKE '%(COM%'"));
                _removalWatcher.EventArrived += (s, e) =>
                {
                    try
                    {
                        var inst = (ManagementBaseObject)((ManagementBaseObject)e.NewEvent)["TargetInstance"];
                        var pnpId = inst?["PNPDeviceID"]?.ToString();
                        if (string.IsNullOrEmpty(pnpId)) return;

                        // Filter by VID/PID
                        if (!IsTargetDevice(inst)) return;

                        var caption = inst?["Caption"]?.ToString();
                        // Takes the text from the first parenthesis and strips the parentheses.
                        // For example, a caption of USB-SERIAL (COM5) gives COM5, and a caption
                        // without a parenthesis gives Unknown, which matches no port.
                        string removedPort = (caption != null && caption.Contains("(")) ? caption.Substring(caption.IndexOf("(")).Replace("(", "").Replace(")", "") : "Unknown";

                        lock (_lock)
                        {
                            // Only the currently open port is closed; the removal of another
                            // matching device just raises PortRemoved.
                            if (_serialPort != null && _serialPort.PortName.Equals(removedPort, StringComparison.OrdinalIgnoreCase))
                            {
                                ClosePort();
                                // The state becomes Connecting rather than Disconnected because
                                // the arrival watcher stays active and will reconnect when the
                                // device returns. The update is posted asynchronously through the
                                // WPF dispatcher and is skipped when there is no Application.
                                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    Repository.Instance.ConnectionState = ConnectionState.Connecting;
                                    Repository.Instance.NeedLoad = true;
                                }));
                            }
                        }
                        PortRemoved?.Invoke(pnpId);
                    }
                    catch
                    {
                    }
                };
                _removalWatcher.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each watcher is stopped and released in its own try, so a failure on one still clears
        /// the other. Setting them to null lets StartMonitoring create fresh watchers.
        /// </summary>
        private static void StopMonitoring()
        {
            try
            {
                if (_arrivalWatcher != null)
                {
                    _arrivalWatcher.Stop();
                    _arrivalWatcher.Dispose();
                    _arrivalWatcher = null;
                }
            }
            catch { }
            try
            {
                if (_removalWatcher != null)
                {
                    _removalWatcher.Stop();
                    _removalWatcher.Dispose();
                    _removalWatcher = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Each step has its own try, so a failing Close still detaches the handler and disposes
        /// the port. The field is set to null last, which makes IsConnected false.
        /// </summary>
        private static void ClosePort()
        {
            try
            {
                if (_serialPort != null)
                {
                    try { if (_serialPort.IsOpen) _serialPort.Close(); } catch { }
                    try { _serialPort.DataReceived -= SerialPort_DataReceived; } catch { }
                    try { _serialPort.Dispose(); } catch { }
                    _serialPort = null;
                }
            }
            catch { }
        }

        private static void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                var sp = sender as SerialPort;
                if (sp == null) return;

                // Reads only what is buffered at this moment, and later bytes raise another
                // DataReceived. A frame may therefore arrive split across calls, and the parser
                // receives each chunk as it is read.
                int bytes = sp.BytesToRead;
                if (bytes <= 0) return;

                byte[] buffer = new byte[bytes];
                int read = sp.Read(buffer, 0, bytes);
                // Read may return fewer bytes than were buffered; only those are handed on.
                if (read < bytes) Array.Resize(ref buffer, read);

                // 交给解析器处理
                _parser.PushData(buffer);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 发送一个有效的帧到设备。
        /// </summary>
        public static void Send(byte[] frame)
        {
            // Null or empty frames are ignored, and so are frames sent while disconnected. Write
            // errors are caught below, so callers get no signal that a send failed.
            if (frame == null || frame.Length == 0) return;

            lock (_lock)
            {
                if (!IsConnected)
                {
                    return;
                }

                try
                {
                    // 分包发送，每包不超过 192 字节
                    int offset = 0;
                    int remaining = frame.Length;
                    
                    while (remaining > 0)
                    {
                        // For example, a 400-byte frame is written as chunks of 192, 192 and 16
                        // bytes, with two 3 ms pauses between them.
                        int packetSize = remaining > MAX_PACKET_SIZE ? MAX_PACKET_SIZE : remaining;
                        _serialPort.Write(frame, offset, packetSize);
                        
                        remaining -= packetSize;
                        offset += packetSize;
                        
                        // 多包发送时添加小延迟，让设备有时间处理
                        if (remaining > 0)
                        {
                            // Sleeping inside the lock keeps the chunks of one frame from
                            // interleaving with another Send or with a close.
                            Thread.Sleep(PACKET_INTERVAL_MS);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Unlike Disconnect, this leaves ConnectionState and NeedLoad untouched.
        /// </summary>
        public static void Close()
        {
            lock (_lock)
            {
                StopMonitoring();
                ClosePort();
            }
        }
    }
}
