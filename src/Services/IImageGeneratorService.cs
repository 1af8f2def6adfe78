/*
 * Renders a list of StackElements into an Avalonia Bitmap at a given scale.
 */
namespace MultiTables.Services
{
    using Avalonia.Media.Imaging;
    using MultiTables.Models;

    public interface IImageGeneratorService
    {
        Bitmap GenerateImage(IReadOnlyList<StackElements> stackElements, double scale);
    }
}
