namespace App.Services;

/// <summary>
/// Keeps the display awake while held; the platform head supplies the implementation.
/// </summary>
public interface IScreenWakeLock
{
    void Acquire();

    void Release();
}
