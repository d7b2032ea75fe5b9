/// <summary>
/// Names codes that each fit in one byte, though the enum is stored as int, in blocks 0x00–0x04,
/// 0x10–0x1B, 0x20, 0x40–0x4B and 0xFD–0xFF; each value occurs once.
/// </summary>
enum DUMA_ENUM : int
{
    NULL_STELLUNG = 0x00,
    CONTINUE = 0x01,
    STOP = 0x02,
    PAUSE = 0x03,
    RELEASE_ALL = 0x04,
    SET_PARAM = 0x10,
    GET_PARAM = 0x11,
    MOVE = 0x12,
    GETSTATUS = 0x13,
    RESETDEVICE = 0x14,
    SOFT_STOP = 0x15,
    HARD_STOP = 0x16,
    SOFT_HIZ = 0x17,
    HARD_HIZ = 0x18,
    GETPOSITION = 0x19,
    STATUS = 0x1A,
    STATUS_TIMER = 0x1B,
    FIRM_VERSION = 0x20,
    MOVE_NEUTRAL = 0x40,
    MOVE_SERIES_FIRST = 0x41,
    MOVE_SERIES_NEXT = 0x42,
    MOVE_SPECIAL = 0x43,
    MOVE_SERIES_DIRECT = 0x44,
    MOVE_PHOTO = 0x45,
    MOVE_SAMPLE_LOADING = 0x46,
    POSITION_REACHED = 0x47,
    ENCODER_NULL = 0x48,
    KONFIGURATIONSPARAMETER = 0x49,
    RESET = 0x4A,
    FEHLER = 0x4B,
    UNKNOWN_COMMAND = 0xFD,
    TEST = 0xfe,
    SLEEP = 0xff
}

/// <summary>
/// These are sequential codes 0 to 9, not bit flags like ErrorFlags, so they cannot be OR'ed;
/// UNKNOWN is 0 and is therefore the enum's default value.
/// </summary>
enum DUMA_FEHLER_ENUM : int
{ 
    UNKNOWN = 0x00, 
    ERROR_MOVE_TOP = 0x01, 
    ERROR_MOVE_BOT = 0x02, 
    ERROR_MOTOR_TOP = 0x03, 
    ERROR_MOTOR_BOT = 0x04, 
    ERROR_NO_RACK = 0x05, 
    ERROR_COVER_PLATE = 0x06, 
    ERROR_COM_PARAMETER = 0x07, 
    ERROR_LAST_HOLE = 0x08, 
    ERROR_UNKNOWN_RACK = 0x09 
};
