/*
 * Declares two result enums; both include Ok, Invalid and Unreachable members.
 */
namespace LostWithin.Launcher;

public enum ActivationResult { Ok, Invalid, Used, Revoked, Unreachable }

public enum BugSubmitResult { Ok, NoAccess, RateLimit, TooLarge, BadImage, Full, Invalid, Unreachable }
