namespace Controller.XFe_24
{
    /// <summary>
    /// Slots and bits of the monitoring board status that the XFe24 monitor reads: the slot is the
    /// index of the status byte (LastBoardStatus), the bit its index in that byte (BitStatus).
    /// </summary>
    public static class BoardControlBase
    {
        public const int SLOT_INPUTS_1 = 0;
        public const int SLOT_INPUTS_2 = 1;
        public const int SLOT_OVERLOAD = 1;
        public const int SLOT_UNDERVOLTAGE = 2;

        // SLOT_INPUTS_1
        public const int STRIPPER_MOTION = 3;
        public const int COVER_OPEN_SW_1 = 6;
        public const int COVER_OPEN_SW_2 = 7;

        // SLOT_INPUTS_2
        public const int GRIPPER_MOTION = 7;

        // SLOT_OVERLOAD
        public const int STRIPPER_OVERLOAD = 5;

        // SLOT_UNDERVOLTAGE
        public const int V24_DRIVE_T_FUSED_ENV = 0;
        public const int V24_DRIVE_T_FUSED_TRAY = 1;
        public const int ENVIRO_OVERLOAD = 2;
        public const int V12_BACKPLANE = 3;
        public const int V12_LED_RAW = 4;
        public const int V24_DRIVE_NT_FUSED_TRAY = 5;
        public const int V24_DRIVE = 6;
        public const int GRIPPER_MOTION_OVERLOAD = 7;

        // StatusSensors
        public const int GRIPPER_SENSOR_1 = 1;
        public const int GRIPPER_SENSOR_2 = 2;
    }
}
