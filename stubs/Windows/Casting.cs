// Stand-in for the Windows platform: device watchers and casting over cast devices the host adds.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Casting;

namespace Windows.Devices.Enumeration
{
    public enum DeviceWatcherStatus { Created, Started, EnumerationCompleted, Stopping, Stopped }

    public partial class DeviceInformation(string id, string name)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;

        /// <summary>
        /// The AQS filter is ignored in this stub: every watcher reports every host-added cast
        /// device, while the platform matches devices against the selector.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter) => new DeviceWatcher();
    }

    public partial class DeviceInformationUpdate { }

    public partial class DeviceWatcher
    {
        internal DeviceWatcher() { }
        public DeviceWatcherStatus Status { get; private set; }
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        /// <summary>
        /// This stub has no Updated or Stopped events and never raises Removed, all of which the
        /// platform's watcher provides.
        /// </summary>
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;

        public void Start()
        {
            if (Status == DeviceWatcherStatus.Started || Status == DeviceWatcherStatus.EnumerationCompleted)
                throw new InvalidOperationException("The watcher is already started.");
            Status = DeviceWatcherStatus.Started;
            Task.Run(() =>
            {
                foreach (var d in CastingDevice.Matching())
                    Added?.Invoke(this, new DeviceInformation(d.Id, d.FriendlyName));
                if (Status == DeviceWatcherStatus.Started)
                {
                    Status = DeviceWatcherStatus.EnumerationCompleted;
                    EnumerationCompleted?.Invoke(this, null);
                }
            });
        }

        /// <summary>
        /// Stop jumps straight to Stopped here; the platform passes through Stopping and then
        /// raises a Stopped event.
        /// </summary>
        public void Stop() => Status = DeviceWatcherStatus.Stopped;
    }
}

namespace Windows.Media.Casting
{
    /// <summary>
    /// Only Video is defined in this stub; the platform enum also has None, Audio and Picture
    /// flags.
    /// </summary>
    public enum CastingPlaybackTypes { Video = 2 }

    public enum CastingConnectionState { Disconnected, Connected, Connecting }

    public enum CastingConnectionErrorStatus { Succeeded, DeviceError, InvalidCastingSource, Unknown }

    public partial class CastingSource { }

    public partial class CastingConnectionErrorOccurredEventArgs(CastingConnectionErrorStatus errorStatus, string message)
    {
        public CastingConnectionErrorStatus ErrorStatus { get; } = errorStatus;
        public string Message { get; } = message;
    }

    public partial class CastingDevice
    {
        static readonly ConcurrentDictionary<string, CastingDevice> devices = new ConcurrentDictionary<string, CastingDevice>();

        CastingDevice(string id, string friendlyName) { Id = id; FriendlyName = friendlyName; }
        public string Id { get; }
        public string FriendlyName { get; }
        public bool FailsOnCast { get; set; }

        public static CastingDevice AddHostDevice(string id, string friendlyName) => devices[id] = new CastingDevice(id, friendlyName);

        public static string GetDeviceSelector(CastingPlaybackTypes type) => "System.Devices.CastingDevice:CastingPlaybackTypes=" + (int)type;

        internal static List<CastingDevice> Matching() => devices.Values.OrderBy(d => d.Id, StringComparer.Ordinal).ToList();

        public static Task<CastingDevice> FromIdAsync(string value) => Task.FromResult(devices.TryGetValue(value, out var d) ? d : null);

        public CastingConnection CreateCastingConnection() => new CastingConnection(this);
    }

    public partial class CastingConnection : IDisposable
    {
        bool disposed;
        internal CastingConnection(CastingDevice device) { Device = device; }
        public CastingDevice Device { get; }
        public CastingSource Source { get; set; }
        public CastingConnectionState State { get; private set; }
        public event TypedEventHandler<CastingConnection, object> StateChanged;
        public event TypedEventHandler<CastingConnection, CastingConnectionErrorOccurredEventArgs> ErrorOccurred;

        void SetState(CastingConnectionState state)
        {
            if (State != state)
            {
                State = state;
                StateChanged?.Invoke(this, null);
            }
        }

        public async Task<CastingConnectionErrorStatus> RequestStartCastingAsync(CastingSource value)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(CastingConnection));
            if (value == null)
                return CastingConnectionErrorStatus.InvalidCastingSource;
            SetState(CastingConnectionState.Connecting);
            Source = value;
            SetState(CastingConnectionState.Connected);
            if (Device.FailsOnCast)
                _ = Task.Run(async () =>
                {
                    await Task.Delay(50);
                    if (disposed)
                        return;
                    SetState(CastingConnectionState.Disconnected);
                    ErrorOccurred?.Invoke(this, new CastingConnectionErrorOccurredEventArgs(CastingConnectionErrorStatus.DeviceError,
                        $"{Device.FriendlyName} could not play the source"));
                });
            return CastingConnectionErrorStatus.Succeeded;
        }

        public void Dispose()
        {
            SetState(CastingConnectionState.Disconnected);
            disposed = true;
        }
    }
}
