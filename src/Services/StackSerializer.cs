/*
 * Turns the live collection of stacks into one JSON project string and rebuilds single stacks from
 * their DTOs. Serializing first copies every stack, element and section into immutable snapshot
 * records, encoding each bitmap once per call through a shared cache. It then maps the snapshots
 * to DTOs while two pools collect the image data and the SVG and font strings. The pools become
 * the Images and Strings asset lists, and sections refer to them by id. Reading back goes the
 * other way: sections look up their ids in caller-supplied maps of id to data.
 */
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MultiTables.Enums;
using MultiTables.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace MultiTables.Services
{
    public class StackSerializer
    {
        /// <summary>
        /// The caller's collection, held by reference, so each serialization reads its current
        /// contents; nothing here changes it.
        /// </summary>
        private readonly ObservableCollection<StackElements> _list;
        /// <summary>
        /// Keyed by the Bitmap object, so a bitmap shown in several sections is encoded once per
        /// call; ToJsonAsync clears it when done.
        /// </summary>
        private readonly Dictionary<Bitmap, byte[]> _bitmapCache = new();

        public StackSerializer(ObservableCollection<StackElements> list)
        {
            _list = list;
        }

        // ──────────────────────────────────────────────
        // СЕРИАЛИЗАЦИЯ
        // ──────────────────────────────────────────────
        public Task<string> ToJsonAsync(bool isVertical, double height, bool isCombinedWidth, double combinedWidth, bool isShowBorder, int borderRadius, int borderThick, IEnumerable<LinkExcel> stackLinks)
        {
            // All snapshots are taken before any DTO work, so the conversion below reads only the
            // records and not the live models.
            var snapshots = _list.Select(SnapshotStack).ToList();

            // Image ids are content hashes while string ids are counters; the two pools stay apart
            // so each yields its own asset list.
            var imagePool = new StringPool();
            var stringPool = new StringPool();

            var stackDtos = snapshots.Select(s => ToStackDto(s, imagePool, stringPool)).ToList();

            var project = new ProjectDTO
            {
                IsVertical = isVertical,
                Height = height,
                IsCombinedWidth = isCombinedWidth,
                CombinedWidth = combinedWidth,
                IsShowBorder = isShowBorder,
                BorderRadius = borderRadius,
                BorderThick = borderThick,
                Images = imagePool.ToAssetList(),
                Strings = stringPool.ToAssetList(),
                Stacks = stackDtos,
                StackLinks = stackLinks.Select(l => new LinkExcelDTO { ElementId = l.ElementId, ExcelAddress = l.ExcelAddress }).ToList()
            };

            // If serialization throws, the clear below is skipped and the cached bytes stay until
            // a later successful call.
            string result = JsonSerializer.Serialize(project, new JsonSerializerOptions { WriteIndented = true });
            _bitmapCache.Clear();

            // All the work above runs synchronously, and the finished string is wrapped in a
            // completed task.
            return Task.FromResult(result);
        }

        // ──────────────────────────────────────────────
        // ДЕСЕРИАЛИЗАЦИЯ
        // ──────────────────────────────────────────────
        public static ProjectDTO? FromJson(string json)
            => JsonSerializer.Deserialize<ProjectDTO>(json);

        /// <summary>
        /// Gives outside callers the private conversion; the height and orientation passed in are
        /// applied to the rebuilt stack.
        /// </summary>
        public StackElements FromStackDto_Public(StackElementsDTO dto,
            Dictionary<string, string> imageMap,
            Dictionary<string, string> stringMap,
            double height,
            bool isVertical)
            => FromStackDto(dto, imageMap, stringMap, height, isVertical);

        // ──────────────────────────────────────────────
        // СНИМКИ
        // ──────────────────────────────────────────────
        private SectionSnapshot SnapshotSection(Section s)
        {
            // Stays null when the section has no bitmap; a cache hit fills it from the earlier
            // encoding.
            byte[]? bytes = null;
            if (s.ImageBitmap is not null && !_bitmapCache.TryGetValue(s.ImageBitmap, out bytes))
            {
                using var ms = new MemoryStream();
                // Encodes the bitmap into memory, and the bytes are stored under that bitmap for
                // the rest of this call.
                s.ImageBitmap.Save(ms);
                bytes = ms.ToArray();
                _bitmapCache[s.ImageBitmap] = bytes;
            }

            // Note the order of fields: the horizontal and vertical alignments land in the
            // record's Alignment and VertAlign.
            return new SectionSnapshot(
                s.WidthRatio, s.Text, bytes,
                s.FontFamily, s.FontSize, s.IsBold, s.IsItalic, s.IsCode, s.CodeType,
                s.HorizontalTextAlignment, s.VerticalAlign, s.RotateAngle, s.IsSvg, s.SvgContent,
                s.ImagePaddingValue
            );
        }

        private ElementSnapshot SnapshotElement(Element e)
            => new ElementSnapshot(e.HeightRatio, e.VisualHeight, e.SectionsCount,
                e.Sections.Select(s => SnapshotSection(s)).ToList());

        private StackSnapshot SnapshotStack(StackElements stack)
            => new StackSnapshot(stack.Width,
                stack.ElementsList.Select(e => SnapshotElement(e)).ToList());

        // ──────────────────────────────────────────────
        // DTO КОНВЕРТАЦИИ
        // ──────────────────────────────────────────────
        private static StackElementsDTO ToStackDto(StackSnapshot stack, StringPool imagePool, StringPool stringPool)
        {
            return new StackElementsDTO
            {
                Width = stack.Width,
                Elements = stack.Elements.Select(e => ToElementDto(e, imagePool, stringPool)).ToList()
            };
        }

        private static ElementDTO ToElementDto(ElementSnapshot el, StringPool imagePool, StringPool stringPool)
        {
            return new ElementDTO
            {
                HeightRatio = el.HeightRatio,
                Height = el.VisualHeight,
                SectionsCount = el.SectionsCount,
                Sections = el.Sections.Select(s => ToSectionDto(s, imagePool, stringPool)).ToList()
            };
        }

        private static SectionDTO ToSectionDto(SectionSnapshot s, StringPool imagePool, StringPool stringPool)
        {
            string? imageId = null;
            // Equal image bytes give equal hashes, so two sections with the same picture share one
            // Images entry, and TryAdd keeps the first base64 stored.
            if (s.ImageBytes is not null)
            {
                var base64 = Convert.ToBase64String(s.ImageBytes);
                var hash = ComputeHash(s.ImageBytes);
                imagePool.TryAdd(hash, base64);
                imageId = hash;
            }

            // SVG text and font names share one pool: with "Arial" as id "0" and an SVG as "1", a
            // later "Arial" reuses "0" and identical strings are written once.
            var svgId = s.SvgContent is not null ? stringPool.Intern(s.SvgContent) : null;
            var fontId = s.FontFamily is not null ? stringPool.Intern(s.FontFamily) : null;

            return new SectionDTO
            {
                WidthRatio = s.WidthRatio,
                Text = s.Text,
                ImageId = imageId,
                SvgId = svgId,
                FontFamilyId = fontId,
                FontSize = s.FontSize,
                IsBold = s.IsBold,
                IsItalic = s.IsItalic,
                IsCode = s.IsCode,
                CodeType = s.CodeType,
                HorizontalTextAlignment = s.Alignment,
                VerticalAlign = s.VertAlign,
                RotateAngle = s.RotateAngle,
                IsSvg = s.IsSvg,
                ImagePaddingValue = s.ImagePaddingValue
            };
        }

        private static StackElements FromStackDto(StackElementsDTO dto,
            Dictionary<string, string> imageMap,
            Dictionary<string, string> stringMap,
            double height,
            bool isVertical)
        {
            // Height and orientation come from the arguments, while the DTO supplies only the
            // width and elements.
            var stack = new StackElements { Width = dto.Width, Height = height, IsVertical = isVertical };
            foreach (var elDto in dto.Elements)
                stack.ElementsList.Add(FromElementDto(elDto, imageMap, stringMap));
            return stack;
        }

        private static Element FromElementDto(ElementDTO dto, Dictionary<string, string> imageMap, Dictionary<string, string> stringMap)
        {
            var element = new Element
            {
                HeightRatio = dto.HeightRatio,
                VisualHeight =  dto.Height,
                SectionsCount = dto.SectionsCount
            };
            // Clearing first means the list holds exactly the DTO's sections, whatever the new
            // Element started with.
            element.Sections.Clear();
            foreach (var secDto in dto.Sections)
                element.Sections.Add(FromSectionDto(secDto, imageMap, stringMap));
            return element;
        }

        private static Section FromSectionDto(SectionDTO dto, Dictionary<string, string> imageMap, Dictionary<string, string> stringMap)
        {
            // Fallbacks: a missing or unknown font id gives "Arial", null alignments give Center,
            // and a null code type gives the enum's default value.
            var section = new Section
            {
                WidthRatio = dto.WidthRatio,
                Text = dto.Text,
                FontFamily = dto.FontFamilyId != null && stringMap.TryGetValue(dto.FontFamilyId, out var font) ? font : "Arial",
                FontSize = dto.FontSize,
                IsBold = dto.IsBold,
                IsItalic = dto.IsItalic,
                IsCode = dto.IsCode,
                CodeType = dto.CodeType.GetValueOrDefault(),
                HorizontalTextAlignment = dto.HorizontalTextAlignment ?? TextAlignment.Center,
                VerticalAlign = dto.VerticalAlign ?? VerticalAlignment.Center,
                RotateAngle = dto.RotateAngle,
                IsSvg = dto.IsSvg,
                ImagePaddingValue = dto.ImagePaddingValue
            };

            // SVG takes precedence: if both ids resolve, only the SVG is restored; an SVG id
            // absent from the map falls through to the image branch.
            if (dto.SvgId is not null && stringMap.TryGetValue(dto.SvgId, out var svg))
            {
                section.SvgContent = svg;
                section.IsSvg = dto.IsSvg;
            }
            else if (dto.ImageId is not null && imageMap.TryGetValue(dto.ImageId, out var base64))
            {
                try
                {
                    // Bad base64 or undecodable image data throws here, and the catch below leaves
                    // the section without a bitmap.
                    var bytes = Convert.FromBase64String(base64);
                    using var ms = new MemoryStream(bytes);
                    section.ImageBitmap = new Bitmap(ms);
                }
                catch { /* ignored */ }
            }

            return section;
        }

        // ──────────────────────────────────────────────
        // UTILS
        // ──────────────────────────────────────────────
        private static string ComputeHash(byte[] data)
            => Convert.ToHexString(SHA256.HashData(data))[..16]; // 16 символов достаточно

        // ──────────────────────────────────────────────
        // STRING POOL
        // ──────────────────────────────────────────────
        private class StringPool
        {
            /// <summary>
            /// Both directions are kept so Intern finds existing ids by value and ToAssetList can
            /// list each id with its value.
            /// </summary>
            private readonly Dictionary<string, string> _valueToId = new();
            private readonly Dictionary<string, string> _idToValue = new();
            private int _counter;

            /// <summary>
            /// Ids are the counter's decimal text: the first new value gets "0", the next "1", and
            /// a repeated value returns its existing id without advancing the counter.
            /// </summary>
            public string Intern(string value)
            {
                if (_valueToId.TryGetValue(value, out var id))
                    return id;

                id = (_counter++).ToString();
                _valueToId[value] = id;
                _idToValue[id] = value;
                return id;
            }

            /// <summary>
            /// Writes only the id-to-value side, so a value added here is never found by Intern,
            /// and a duplicate id keeps its first value.
            /// </summary>
            public void TryAdd(string id, string value) => _idToValue.TryAdd(id, value);

            /// <summary>
            /// Emits one asset per id, interned strings and hashed images alike, in the
            /// dictionary's enumeration order.
            /// </summary>
            public List<AssetDTO> ToAssetList()
                => _idToValue.Select(kv => new AssetDTO { Id = kv.Key, Data = kv.Value }).ToList();
        }

        // ──────────────────────────────────────────────
        // СНИМКИ
        // ──────────────────────────────────────────────
        private record SectionSnapshot(
            double WidthRatio,
            string Text,
            byte[]? ImageBytes,
            string FontFamily,
            double FontSize,
            bool IsBold,
            bool IsItalic,
            bool IsCode,
            MatrixCodeType? CodeType,
            TextAlignment Alignment,
            VerticalAlignment VertAlign,
            int RotateAngle,
            bool IsSvg,
            string SvgContent,
            double ImagePaddingValue
        );

        /// <summary>
        /// SectionsCount is nullable and passed through unchanged to the DTO.
        /// </summary>
        private record ElementSnapshot(
            double HeightRatio,
            double VisualHeight,
            int? SectionsCount,
            List<SectionSnapshot> Sections
        );

        private record StackSnapshot(
            double Width,
            List<ElementSnapshot> Elements
        );
    }
}
