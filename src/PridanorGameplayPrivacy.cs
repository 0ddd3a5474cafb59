/*
 * Decides whether a saved clip may be sent for a cloud gameplay review by checking four flags in a
 * fixed order. The first false flag returns false with a user-facing hint.
 */
namespace SelleLia;

/// <summary>
/// Single user-consent gate for anything that uploads local media beyond existing compact telemetry.
/// </summary>
internal static class PridanorGameplayPrivacy
{
    public static bool CanSendClip(bool analysisEnabled, bool cloudClipPermission, bool activeGame,
        bool hasClip, out string reason)
    {
        if (!analysisEnabled)
        {
            reason = "Enable gameplay reviews first.";
            return false;
        }
        if (!cloudClipPermission)
        {
            reason = "Allow sending extracted clip frames for this feature before requesting a cloud review.";
            return false;
        }
        if (!activeGame)
        {
            reason = "Start the game that the clip belongs to before requesting a review.";
            return false;
        }
        if (!hasClip)
        {
            reason = "Save an Instant Replay clip first.";
            return false;
        }
        // The reason is "READY" only when all four checks pass.
        reason = "READY";
        return true;
    }
}
