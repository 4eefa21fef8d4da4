namespace Modbus_Poll
{
    /// <summary>Return codes of the master; apart from the Modbus exception codes 1..11.</summary>
    public enum Code
    {
        RETURN_OK = 0,
        RETURN_MODBUS_WRONG_ADDR = 0x100,
        RETURN_MODBUS_CRC_ERROR = 0x101,
        RETURN_MODBUS_GENERIC_IO_ERROR = 0x102,
    }

    public enum FunctionCode
    {
        FC6_PRESET_SINGLE_REGISTER = 6,
    }
}
