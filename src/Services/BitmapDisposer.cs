using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace MultiTables.Services;

/// <summary>
/// Безопасная отложенная утилизация горячих Bitmap'ов.
///  - При быстрых изменениях нескольких свойств подряд не появляется крестик.
///  - Bitmap диспоузится позже, с фоновым приоритетом диспетчера UI.
/// </summary>
public static class BitmapDisposer
{
    public static void DisposeLater(Bitmap? bitmap)
    {
        if (bitmap is null) return;

        // Ставим в фоновый приоритет
        Dispatcher.UIThread.Post(() =>
        {
            try { bitmap.Dispose(); }
            catch { /* may already be disposed by Avalonia */ }
        }, DispatcherPriority.Background);
    }
}
