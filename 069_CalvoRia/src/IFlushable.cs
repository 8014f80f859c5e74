/// <summary>
/// Contract with one parameterless Flush method that returns nothing.
/// </summary>
internal interface IFlushable
{
    void Flush();
}
