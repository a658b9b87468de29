/// <summary>
/// Mutable holder of five public fields, with no logic or validation.
/// </summary>
internal class EpItem
{
    public string Id;
    public string Title;
    public string Img;
    public double Prog;
    public bool Seen;
}
