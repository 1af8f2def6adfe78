/*
 * Builds an independent copy of a StackElements template by creating new Element and Section
 * objects and copying their public readable and writable properties by reflection. Collection and
 * command properties are not copied, so the cloned section lists are rebuilt by hand. The caller's
 * callbacks are attached to each cloned element and to the stack. Property lists are cached per
 * type in a static dictionary shared by all instances.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using MultiTables.Models;

namespace MultiTables.Services;

public class ObjectCloner
{
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> _propertyCache = new();

    private static PropertyInfo[] GetCachedProperties(Type type)
        => _propertyCache.GetOrAdd(type, t =>
            t.GetProperties(BindingFlags.Instance | BindingFlags.Public));


    public StackElements CloneStack(StackElements template, Action<Element> onRemoveElement, Action<StackElements> onRemoveStack)
    {
        var clonedElements = new ObservableCollection<Element>();

        foreach (var sourceElement in template.ElementsList)
        {
            var clonedElement = new Element();
            CopyProperties(sourceElement, clonedElement);
            // Empties the new element's own Sections collection, so that only the clones added
            // below end up in it.
            clonedElement.Sections.Clear();

            foreach (var sourceColumn in sourceElement.Sections)
            {
                var clonedColumn = new Section();
                CopyProperties(sourceColumn, clonedColumn, nameof(Section.ImageBitmap));
                // Rendered text starts as the raw text, or as empty when Text is null, and every
                // clone starts unselected.
                clonedColumn.RenderedText = clonedColumn.Text ?? "";
                clonedColumn.IsActive = false;
                // Only clone raw in-memory bitmaps — path-based images are reloaded from disk
                if (sourceColumn.ImageBitmap != null && sourceColumn.ImagePath == null)
                {
                    clonedColumn.ImageBitmap = CloneBitmap(sourceColumn.ImageBitmap);
                }

                clonedElement.Sections.Add(clonedColumn);
            }

            clonedElement.RequestRemoveSelf += onRemoveElement;
            clonedElements.Add(clonedElement);
        }

        var clonedStack = new StackElements
        {
            ElementsList = clonedElements,
        };
        // CopyProperties skips collection properties, so the cloned list assigned above is kept.
        CopyProperties(template, clonedStack);
        clonedStack.ResetCache();
        clonedStack.CollectionChanged += onRemoveStack;

        return clonedStack;
    }

    private static Bitmap CloneBitmap(Bitmap source)
    {
        using var ms = new MemoryStream();
        // Encoding and decoding through a memory stream gives a bitmap with its own pixel data.
        // Position must be rewound, or decoding would start at the end of the stream.
        source.Save(ms);
        ms.Position = 0;
        return new Bitmap(ms); // ← источник можно уничтожить
    }

    /// <summary>
    /// Copies are shallow, so reference-typed values are shared between source and target. A
    /// property that throws on get or set is logged and skipped, and the remaining properties are
    /// still copied.
    /// </summary>
    private void CopyProperties<T>(T source, T target, params string[] skipProperties)
        where T : class
    {
        var properties = GetCachedProperties(typeof(T));
        var skip = new HashSet<string>(skipProperties);

        foreach (var prop in properties)
        {
            if (!prop.CanWrite || !prop.CanRead) continue;
            if (typeof(IEnumerable).IsAssignableFrom(prop.PropertyType) && prop.PropertyType != typeof(string)) continue;
            if (typeof(ICommand).IsAssignableFrom(prop.PropertyType)) continue;
            if (skip.Contains(prop.Name)) continue;
            try
            {
                var value = prop.GetValue(source);
                prop.SetValue(target, value);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[CopyProperties] Failed to copy {typeof(T).Name}.{prop.Name}: {ex.Message}");
            }
        }

    }
}
