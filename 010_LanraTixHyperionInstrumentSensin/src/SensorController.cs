/*
 * Keeps a list of sensors behind one lock and matches names case-insensitively. Adding or removing
 * a sensor sets SensorListUpdated, and GetSensorsToUpdate clears it while returning the available
 * sensors. GetSensorsToUpdate and Sensors both return new lists, so callers iterate without
 * holding the lock.
 */
namespace LanraTix.Hyperion.Instrument.Sensing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class SensorController
    {
        private List<SensorBase> _sensorList = new List<SensorBase>();
        private object _sensorListLock = new object();

        public SensorController() { }

        internal bool SensorListUpdated { get; set; }

        internal String[] GetSensorNames()
        {
            lock (_sensorListLock)
            {
                return _sensorList.Select(s => s.Name).ToArray();
            }
        }

        internal List<SensorBase> GetSensorsToUpdate()
        {
            lock (_sensorListLock)
            {
                SensorListUpdated = false;
                return new List<SensorBase>(_sensorList.Where(s => s.IsAvailable));
            }
        }

        internal double GetSensorValue(String name)
        {
            SensorBase sensor = FindSensorByName(name);

            if (sensor == null) {
                throw new Exception(String.Format("Sensor name '{0}' does not exist.", name));
            }

            // An unknown name throws, while a known but unavailable sensor reads NaN.
            return (sensor.IsAvailable) ? sensor.CurrentValue : double.NaN;
        }

        internal void AddSensor(SensorBase sensor)
        {
            lock (_sensorListLock)
            {
                // FindSensorByName takes the same lock again; Monitor locks are re-entrant, so the
                // duplicate check and the add happen together without blocking.
                if (FindSensorByName(sensor.Name) != null) {
                    throw new Exception(String.Format("Sensor name '{0}' already exists.", sensor.Name));
                }

                _sensorList.Add(sensor);
                SensorListUpdated = true;
            }
        }

        internal void UpdateSensor(SensorBase sensor)
        {
        }

        /// <summary>
        /// Unknown names are ignored; the lookup and the removal each take the lock separately.
        /// </summary>
        internal void RemoveSensor(String name)
        {
            SensorBase sensor = FindSensorByName(name);

            if (sensor != null)
            {
                lock (_sensorListLock)
                {
                    _sensorList.Remove(sensor);
                    SensorListUpdated = true;
                }
            }
        }

        internal List<SensorBase> Sensors
        {
            get
            {
                lock(_sensorListLock) {
                    return _sensorList.ToList();
                }
            }
        }

        private SensorBase FindSensorByName(String name)
        {
            lock (_sensorListLock)
            {
                // Both names are lowercased, so "Accel1" and "ACCEL1" count as the same sensor.
                return _sensorList.FirstOrDefault(i => i.Name.ToLower() == name.ToLower());
            }
        }
    }
}
