// Stand-in for FTDI's managed D2XX wrapper and its native driver, which are not to be had here.
// It completes the partial class FTD2XX_NET.FTDI with the members BeldeBex.UsbPort and
// PressRightLib.UsbPortV2 call. The devices it lists and opens are named by the environment
// variable FTDI_DEVICES: "serial=port[;serial=port...]", each a TCP port on 127.0.0.1 where the
// device (for example the instrument stand-in) answers; the bytes pass through unchanged. Each
// device's EEPROM fields are kept in memory, so a serial number written is listed at the next scan.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;

namespace FTD2XX_NET
{
    public partial class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR, FT_INSUFFICIENT_RESOURCES, FT_INVALID_PARAMETER, FT_INVALID_BAUD_RATE, FT_DEVICE_NOT_OPENED_FOR_ERASE, FT_DEVICE_NOT_OPENED_FOR_WRITE, FT_FAILED_TO_WRITE_DEVICE, FT_EEPROM_READ_FAILED, FT_EEPROM_WRITE_FAILED, FT_EEPROM_ERASE_FAILED, FT_EEPROM_NOT_PRESENT, FT_EEPROM_NOT_PROGRAMMED, FT_INVALID_ARGS, FT_OTHER_ERROR }

        public enum FT_STOP_BITS { FT_STOP_BITS_1 = 0, FT_STOP_BITS_2 = 2 }

        public enum FT_PARITY { FT_PARITY_NONE, FT_PARITY_ODD, FT_PARITY_EVEN, FT_PARITY_MARK, FT_PARITY_SPACE }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
            public string Description;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public string Manufacturer = "";
            public string ManufacturerID = "";
            public string Description = "";
            public string SerialNumber = "";
            public ushort MaxPower;
            public bool SelfPowered;
            public bool RIsD2XX;
        }

        /// <summary>
        /// One device named by FTDI_DEVICES, with its EEPROM fields.
        /// </summary>
        private class Device
        {
            public int Port;
            public FT232R_EEPROM_STRUCTURE Eeprom = new FT232R_EEPROM_STRUCTURE();
        }

        private static List<Device> devices;

        /// <summary>
        /// Text of the last failure.
        /// </summary>
        public static string msgtext = "";

        public FT_STOP_BITS FT_Current_StopBits;
        public FT_PARITY FT_Current_Parity;
        public uint FT_Current_BaudRate;

        private Device opened;
        private TcpClient link;
        private uint readTimeout = 1000;

        private static List<Device> Devices
        {
            get
            {
                // The variable is read once per process; later changes to FTDI_DEVICES are not
                // seen.
                if (devices == null)
                {
                    devices = new List<Device>();
                    string setting = Environment.GetEnvironmentVariable("FTDI_DEVICES") ?? "";
                    foreach (string item in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] parts = item.Split('=');
                        var dev = new Device { Port = int.Parse(parts[1]) };
                        dev.Eeprom.SerialNumber = parts[0];
                        dev.Eeprom.Description = "USB <-> Serial";
                        devices.Add(dev);
                    }
                }
                return devices;
            }
        }

        public bool IsOpen { get { return link != null; } }

        private FT_STATUS Fail(FT_STATUS status, string text)
        {
            msgtext = text;
            return status;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            var list = Devices;
            if (devicelist.Length < list.Count) return Fail(FT_STATUS.FT_INVALID_PARAMETER, "Device list too short");
            for (int i = 0; i < list.Count; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { SerialNumber = list[i].Eeprom.SerialNumber, Description = list[i].Eeprom.Description };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Rescan()
        {
            // This does nothing, unlike the driver, which enumerates the attached devices again;
            // the list stays the one read from FTDI_DEVICES.
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (link != null) return Fail(FT_STATUS.FT_DEVICE_NOT_OPENED, "Device already open");
            Device dev = Devices.FirstOrDefault(d => d.Eeprom.SerialNumber == serialnumber);
            if (dev == null) return Fail(FT_STATUS.FT_DEVICE_NOT_FOUND, "Device " + serialnumber + " not found");
            try
            {
                link = new TcpClient();
                link.NoDelay = true;
                link.Connect("127.0.0.1", dev.Port);
            }
            catch (SocketException ex)
            {
                link = null;
                return Fail(FT_STATUS.FT_DEVICE_NOT_OPENED, ex.Message);
            }
            opened = dev;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (link == null) return Fail(FT_STATUS.FT_DEVICE_NOT_OPENED, "Device not open");
            link.Close();
            link = null;
            opened = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            if (link == null) return Fail(FT_STATUS.FT_DEVICE_NOT_OPENED, "Device not open");
            readTimeout = ReadTimeout;
            link.SendTimeout = (int)WriteTimeout;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Like the driver, it returns FT_OK with fewer bytes when the read timeout ends the wait.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, out uint numBytesRead)
        {
            numBytesRead = 0;
            if (link == null) return Fail(FT_STATUS.FT_DEVICE_NOT_OPENED, "Device not open");
            var sw = Stopwatch.StartNew();
            while (numBytesRead < numBytesToRead)
            {
                long left = readTimeout - sw.ElapsedMilliseconds;
                if (left <= 0 || !link.Client.Poll((int)left * 1000, SelectMode.SelectRead)) break;
                int got = link.Client.Receive(dataBuffer, (int)numBytesRead, (int)(numBytesToRead - numBytesRead), SocketFlags.None);
                if (got == 0) return Fail(FT_STATUS.FT_IO_ERROR, "Device removed");
                numBytesRead += (uint)got;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, out uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (link == null) return Fail(FT_STATUS.FT_DEVICE_NOT_OPENED, "Device not open");
            try
            {
                numBytesWritten = (uint)link.Client.Send(dataBuffer, 0, numBytesToWrite, SocketFlags.None);
            }
            catch (SocketException ex)
            {
                return Fail(FT_STATUS.FT_IO_ERROR, ex.Message);
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Mask 1 drops what has been received and not read yet.
        /// </summary>
        public FT_STATUS Purge(uint purgemask)
        {
            if (link == null) return Fail(FT_STATUS.FT_DEVICE_NOT_OPENED, "Device not open");
            // Only the receive bit is honoured; mask value 2, which in the driver clears the
            // transmit buffer, is ignored here.
            if ((purgemask & 1) != 0)
            {
                var scrap = new byte[4096];
                while (link.Client.Available > 0) link.Client.Receive(scrap);
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            if (opened == null) return Fail(FT_STATUS.FT_DEVICE_NOT_OPENED, "Device not open");
            FT232R_EEPROM_STRUCTURE ee = opened.Eeprom;
            ee232r.Manufacturer = ee.Manufacturer;
            ee232r.ManufacturerID = ee.ManufacturerID;
            ee232r.Description = ee.Description;
            ee232r.SerialNumber = ee.SerialNumber;
            ee232r.MaxPower = ee.MaxPower;
            ee232r.SelfPowered = ee.SelfPowered;
            ee232r.RIsD2XX = ee.RIsD2XX;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            if (opened == null) return Fail(FT_STATUS.FT_DEVICE_NOT_OPENED, "Device not open");
            // The fields are kept only in this process's memory, unlike the driver, which writes
            // the chip so they outlast the program.
            opened.Eeprom = new FT232R_EEPROM_STRUCTURE
            {
                Manufacturer = ee232r.Manufacturer,
                ManufacturerID = ee232r.ManufacturerID,
                Description = ee232r.Description,
                SerialNumber = ee232r.SerialNumber,
                MaxPower = ee232r.MaxPower,
                SelfPowered = ee232r.SelfPowered,
                RIsD2XX = ee232r.RIsD2XX
            };
            return FT_STATUS.FT_OK;
        }
    }
}
