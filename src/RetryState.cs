internal sealed class RetryState
{
    private int attempts;
    private bool succeeded;

    public RetryState()
    {
    }
}
