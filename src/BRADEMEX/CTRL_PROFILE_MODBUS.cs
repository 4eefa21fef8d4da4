namespace BRADEMEX
{
    /// <summary>
    /// The unit's register map. Measurements are six floats at register 0 (two registers each, low
    /// word first), quantity index 0..5 = float index.
    /// </summary>
    public enum CTRL_PROFILE_MODBUS
    {
        UNIT_FW_VERSION = 96,
        UNIT_STATION_ID = 128,
        UNIT_BAUD_RATE = 129,
        UNIT_FRAME_TYPE = 130,
        UNIT_AIR_PRESSURE = 131,                // float, two registers
        OUTPUT1_QUANTITY_ID = 144,
        OUTPUT2_QUANTITY_ID = 176,
        FACTORY_WHICH_OUTPUT_CHANNEL_AVAILABLE = 784,
        FACTORY_WHICH_INPUT_CHANNEL_AVAILABLE = 786,    // two registers, low word first
        FACTORY_MNF_DONE = 790,
        FACTORY_COMMAND = 1024,
        FACTORY_COMMAND_VALUE = 1025,
        FACTORY_SYSTEM_STATUS = 1026,
        FACTORY_ESP32_FOLLOWED_BY_EVAL_MODE = 1040,    // not 0 = evaluation mode
        SENSE_AIR_ABC_PERIOD = 1042,
        CO2_ADC_CORRECTION = 1044,              // 1 = active
        FACTORY_DAC_POINTS = 1100,              // FACTORY_DAC_POINT_COUNT registers
        FRONT_FILTER_ACTIVE = 1360,             // 1 = active
        FRONT_FILTER_TIME = 1362,               // four response times in ms
        ENG2_OFFSETS = 40976,                   // ten signed hundredths
        ENG2_CUSTOM_SWITCH = 40986,             // 0xCACA = active
    }

    /// <summary>Bits of ctrl.factoryOutputMask: a cleared Off, iaqOC2 or TemperatureC2F bit turns that on; a set Current bit makes the output a current one.</summary>
    public enum IOmode : ushort
    {
        Output1Off = 0x0001,
        Output2Off = 0x0002,
        Output1Current = 0x0004,
        Output2Current = 0x0008,
        iaqOC2 = 0x0010,
        TemperatureC2F = 0x0020,
    }

    /// <summary>Bits of ctrl.factoryChannelMask; bits 0..5 set = that quantity is absent.</summary>
    public enum Quantity : uint
    {
        senseair_abc_period = 0x0200,
    }

    public class Modbus_Map_Unit_Op
    {
        public const ushort UNIT_SERIAL_NO = 80;
    }
}
