namespace CallaNo
{
    /// <summary>
    /// A dialog that lets the user pick an instrument: Porta is "IP:…", "USB:…" or "COMn".
    /// </summary>
    public interface ISelectDevice
    {
        string Porta { get; set; }

        string MacAddress { get; }
    }
}
