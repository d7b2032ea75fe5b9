/// <summary>
/// Message type codes: the low nibble gives STATUS, COMMAND, QUERY or ERROR, and the high nibble
/// groups DISTILL, ROBOT or DUMAFEEDER.
/// </summary>
enum CMDTYPES_ENUM : int
{
    DISTILL_STATUS = 0,
    DISTILL_COMMAND = 1,
    DISTILL_QUERY = 2,
    DISTILL_ERROR = 3,

    ROBOT_STATUS = 0x10,
    ROBOT_COMMAND = 0x11,
    ROBOT_QUERY = 0x12,
    ROBOT_ERROR = 0x13,

    DUMAFEEDER_STATUS = 0x20,
    DUMAFEEDER_COMMAND = 0x21,
    DUMAFEEDER_QUERY = 0x22,
    DUMAFEEDER_ERROR = 0x23,
};
