/*
 * Contract for a window that reports its front state and can raise, front or lower itself.
 */
namespace Localization;

public interface IFrontWindow {
    bool EstDevant { get; }
    void Raise();
    void BringToFront();
    void Lower();
    bool CanLower();
}
