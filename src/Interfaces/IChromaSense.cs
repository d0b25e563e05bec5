/*
 * Declares the contract for a device that extends IDevice and returns a list of ChromaValues
 * readings. Implementations expose settings such as sensor count, exposure, scale, offset and
 * connection mode. They raise insertion and removal events that carry a serial number and an
 * address. They connect by address or by serial number, and they read and write calibration values
 * for each sensor.
 */
using System.Collections.Generic;
using GALMEZA.CommonModels.Interfaces;
using GALMEZA.Hardware.Devices;
using GALMEZA.Hardware.Models;

namespace GALMEZA.Hardware.Interfaces
{

    public interface IChromaSense : IDevice
    {

        public int SensorCount { get; set; } 
        public int NumberOfPatterns { get; set; } 
        public bool DoubleEdge { get; set; } 
        public double Exposure { get; set; } 
        public int Scale { get; set; } 
        public string SerialNumber { get; set; } 
        public uint Offset { get; set; } 
        public  ConnectionMode ConnectionMode { get; set; } 


        public event DeviceStateChangedEvent OnInserted;
        public event DeviceStateChangedEvent OnRemoved;

        public void Connect(int address);

        public void Connect(string serialNumber);

        public void Disconnect();

 
        public int ReadAddress();
 
        public void SaveConfiguration();

        public void LoadConfiguration();

        /// <summary>
        /// The sensor index is unsigned, so a negative index cannot be passed.
        /// </summary>
        public void WriteCalibration(uint sensorIdx, ChromaValues calibration);

        public ChromaValues ReadCalibration(uint sensorIdx);

    
        public List<ChromaValues> ReadSensors();
    }
}
