/// <summary>
/// Contract whose single method gives callers an IState instance.
/// </summary>
internal interface IStateProvider
{
    IState GetState();
}
