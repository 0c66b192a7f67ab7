/*
 * Holds only a Check helper that throws InvalidOperationException with the given message when its
 * condition is false.
 */
using System.Windows;
using ZalvoDor.Capture;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal static class SelfTestReviewFixes
{
    private static void Check(bool condition, string message)
    { if (!condition) throw new InvalidOperationException(message); }
}
