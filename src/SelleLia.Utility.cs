/// <summary>
/// Accepts only after focus has held unbroken for 3000 ms; any unfocused call resets the timer, so
/// focus gained at 1000 is accepted from 4000.
/// </summary>
public sealed class ForegroundFrameGate
{
    private long focusedSince = -1;

    public bool Accept(bool focused, long nowMilliseconds)
    {
        if (!focused)
        {
            focusedSince = -1;
            return false;
        }

        if (focusedSince < 0)
        {
            focusedSince = nowMilliseconds;
        }

        return nowMilliseconds - focusedSince >= 3000;
    }
}
