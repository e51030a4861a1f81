namespace OBNERO
{
    /// <summary>
    /// Values mirror the byte fields in Constants; change both together.
    /// </summary>
    enum protocol : int
    {
        EVROVIA_PROTOCOL = 0,         //  EVROVIA протокол
        CANLOG_PROTOCOL = 1,      //  CANLOG протокол
    }
}
