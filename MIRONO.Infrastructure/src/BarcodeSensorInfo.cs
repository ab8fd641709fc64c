namespace MIRONO.Infrastructure
{
    /// <summary>
    /// This is a struct, so assigning it copies every field. A default instance has a null
    /// SensorType and zero for every number.
    /// </summary>
    public struct BarcodeSensorInfo
    {
        public string SensorType; // Teledyne, Automation Technology, etc.
        public double SensorVariable0;
        public double SensorVariable1;
        public double SensorVariable2;
        public double SensorVariable3;
        public double SensorTarget;
        // Some future ID for setting variables
        public double SensorOther;
    }
}
