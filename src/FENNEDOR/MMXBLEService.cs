/*
 * Talks to one BLE device that exposes a fixed service with a write characteristic and a notify
 * characteristic. setDeviceID or fromDeviceInformation picks the device, and connect opens it,
 * resolves both characteristics and subscribes to notifications, which reach the base class
 * through dataHandler. sendData writes to the write characteristic. After a successful connect a
 * background task polls the device every five seconds and sets the state to Disconnected when the
 * link is reported lost, and disconnect cancels that task and closes the device.
 */
using TelsaLio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FENLAFEN.Win32;
namespace FENNEDOR
{
    public class MMXBLEService : MMXBaseService
    {
        /// <summary>
        /// Service UUID used both to find devices and to look up the characteristics after opening.
        /// </summary>
        private readonly Guid DeviceService = new Guid("0cba14b7-ff24-47b0-be09-26440538530c");
        private readonly Guid SendingChar = new Guid("47f05ffa-5909-4969-bc57-250d47e874e5");
        private readonly Guid ReceivingChar = new Guid("fed49118-c7e2-4a61-9ed5-e6dd65c3071b");

        BLEDeviceInformation DeviceInformation;
        GenericBLEDevice ApolloBLEDevice;
        GenericBLEService ApolloBLEService;
        GenericBLECharacteristic WriteChannel;
        GenericBLECharacteristic NotifyChannel;

        private CancellationTokenSource cancelDisconnectCheck = new CancellationTokenSource();
        private Task deviceDisconnectCheck;

        public static MMXBaseService fromDeviceInformation(BLEDeviceInformation info)
        {
            return new MMXBLEService()
            {
                DeviceInformation = info,
                ApolloBLEDevice = new GenericBLEDevice(info)
            };
        }

        public override string[] getDeviceList()
        {
            var deviceList = BLEDeviceInformation.FindDeviceWithService(DeviceService);

            var result = new List<string>();
            // Each device is listed by friendly name, or by device path when the name is blank;
            // these are the same two values setDeviceID matches against.
            foreach (var device in deviceList)
            {
                if (string.IsNullOrWhiteSpace(device.FriendlyName))
                {
                    result.Add(device.DevicePath);
                }
                else
                {
                    result.Add(device.FriendlyName);
                }
            }

            return result.ToArray();
        }

        public static string[] GetDeviceList()
        {
            return new MMXBLEService().getDeviceList();
        }

        public override void setDeviceID(string ID)
        {
            base.setDeviceID(ID);
            var deviceList = BLEDeviceInformation.FindDeviceWithService(DeviceService);
            // A blank ID picks the first device found; with no devices the loop below has nothing
            // to match and the current device is kept.
            if (String.IsNullOrWhiteSpace(ID) && deviceList.Count > 0)
            {
                var defaultDevice = deviceList.First();
                this.DeviceInformation = defaultDevice;
                ApolloBLEDevice = new GenericBLEDevice(this.DeviceInformation);
            }
            else
            {
                foreach (var device in deviceList)
                {
                    // Comparison ignores case, and the first device whose name or path matches
                    // wins. If none match, DeviceInformation and ApolloBLEDevice keep their
                    // earlier values.
                    if (string.Compare(ID, device.FriendlyName, true) == 0)
                    {
                        this.DeviceInformation = device;
                        ApolloBLEDevice = new GenericBLEDevice(this.DeviceInformation);
                        return;
                    }
                    if (string.Compare(ID, device.DevicePath, true) == 0)
                    {
                        this.DeviceInformation = device;
                        ApolloBLEDevice = new GenericBLEDevice(this.DeviceInformation);
                        return;
                    }
                }
            }
        }

        public override Boolean isConneted()
        {
            // Both the system-level connection and the opened device handle must hold.
            return (this.DeviceInformation != null && this.DeviceInformation.isDeviceConnected() && ApolloBLEDevice != null && ApolloBLEDevice.IsOpen);
        }

        protected void dataHandler(object sender, byte[] data)
        {
            Debug.LogTrace("BLE In Data : " + utils.ByteArrayToHexString(data));
            FireOnData(data);
        }

        public override void connect()
        {
            SetConnectionState(MMXConnectionState.Connecting);

            var bSuccessfulConnect = false;
            if (this.ApolloBLEDevice != null && this.ApolloBLEDevice.Open())
            {
                ApolloBLEService = this.ApolloBLEDevice[DeviceService];
                WriteChannel = ApolloBLEService[SendingChar];
                NotifyChannel = ApolloBLEService[ReceivingChar];
                // Connect counts as successful only when the notification subscription succeeds;
                // opening the device alone is not enough.
                bSuccessfulConnect = NotifyChannel.Notify(dataHandler);
                if (bSuccessfulConnect)
                {
                    // A fresh token source is made on each connect, since disconnect cancels the
                    // previous one.
                    this.cancelDisconnectCheck = new CancellationTokenSource();
                    this.deviceDisconnectCheck = new Task(async () =>
                    {
                        // The flag is checked before each 5 s delay, so after cancellation the
                        // task can still wake once more and check the device before it exits.
                        while (!this.cancelDisconnectCheck.IsCancellationRequested)
                        {
                            await Task.Delay(5000);
                            if (!this.DeviceInformation.isDeviceConnected())
                            {
                                SetConnectionState(MMXConnectionState.Disconnected);
                                break;
                            }
                        }
                    }, this.cancelDisconnectCheck.Token);
                    this.deviceDisconnectCheck.Start();
                }
            }
            // Reached on every path, so a missing device or a failed open ends in Disconnected.
            SetConnectionState(bSuccessfulConnect ? MMXConnectionState.Connected : MMXConnectionState.Disconnected);
        }

        public override void disconnect()
        {
            // Ends in Disconnected even if the device was never open.
            SetConnectionState(MMXConnectionState.Disconnecting);

            if (this.ApolloBLEDevice != null && this.ApolloBLEDevice.IsOpen)
            {

                if (this.deviceDisconnectCheck != null)
                {
                    this.cancelDisconnectCheck.Cancel();
                    this.deviceDisconnectCheck = null;
                }

                this.ApolloBLEDevice.Close();
            }
            SetConnectionState(MMXConnectionState.Disconnected);
        }

        public override void sendData(byte[] data)
        {
            if (WriteChannel != null)
            {
                // A failed write is retried once, and the result is only logged, so the caller
                // never learns of a failure. Before connect WriteChannel is null and the data is
                // dropped without notice.
                var success = WriteChannel.Write(data);
                Debug.LogTrace(string.Format("BLE Out Data : {0}, {1} ", utils.ByteArrayToHexString(data), success));
                if (!success)
                {
                    success = this.WriteChannel.Write(data);
                    Debug.LogTrace(string.Format("BLE Out Data (Retry): {0}, {1} ", utils.ByteArrayToHexString(data), success));
                }
            }
        }

    }
}
