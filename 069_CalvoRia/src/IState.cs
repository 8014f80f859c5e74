/// <summary>
/// Contract that reports readiness, returns a snapshot object, and offers a parameterless Restore.
/// </summary>
internal interface IState
{
    bool IsReady();
    object Snapshot();
    void Restore();
}
