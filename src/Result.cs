/// <summary>
/// Pairs an integer exit code with its text output.
/// </summary>
internal class Result
{
    public int Code;
    public string Text;
}
