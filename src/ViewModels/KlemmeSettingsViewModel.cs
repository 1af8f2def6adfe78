/*
 * Holds the settings for a grid of numbered terminal markings, builds a KlemmeGenerateOptions
 * snapshot from them, and turns that snapshot into elements in the shared stack service. Every
 * property setter calls UpdateKlemmeState, which rebuilds the options, asks the generator service
 * for the marking range, and refreshes the summary text, the generate flag and the rows-enabled
 * flag. GenerateKlemmeCommand builds the options again and replaces the stack contents with the
 * generated elements inside one batch. KlemmeResetCommand writes the default values back through
 * the public setters.
 */
using System;
using System.Reactive;
using MultiTables.Enums;
using MultiTables.i18n;
using MultiTables.Models;
using MultiTables.Services;
using ReactiveUI;

namespace MultiTables.ViewModels
{
    public class KlemmeSettingsViewModel : ViewModelBase
    {
        private readonly IKlemmeGeneratorService _klemmeGenerator;
        private readonly IStackElementsService _stackService;
        private const int MaxKlemmeColumns = 200;

        private const double DefaultKlemmeRows = 1;
        private const double DefaultKlemmeColumns = 5;
        private const double DefaultKlemmeStartNumber = 1;
        private const double DefaultKlemmeFontSize = 16;

        public ReactiveCommand<Unit, Unit> GenerateKlemmeCommand { get; }
        public ReactiveCommand<Unit, Unit> KlemmeResetCommand { get; }

        private double _klemmeRows = DefaultKlemmeRows;
        public double KlemmeRows
        {
            get => _klemmeRows;
            set { this.RaiseAndSetIfChanged(ref _klemmeRows, value); UpdateKlemmeState(); }
        }

        private double _klemmeColumns = DefaultKlemmeColumns;
        public double KlemmeColumns
        {
            get => _klemmeColumns;
            set { this.RaiseAndSetIfChanged(ref _klemmeColumns, value); UpdateKlemmeState(); }
        }

        private double _klemmeStartNumber = DefaultKlemmeStartNumber;
        public double KlemmeStartNumber
        {
            get => _klemmeStartNumber;
            set { this.RaiseAndSetIfChanged(ref _klemmeStartNumber, value); UpdateKlemmeState(); }
        }

        private double _klemmeStep = 1;
        public double KlemmeStep
        {
            get => _klemmeStep;
            set { this.RaiseAndSetIfChanged(ref _klemmeStep, value); UpdateKlemmeState(); }
        }

        private double _klemmeNumberPadding;
        public double KlemmeNumberPadding
        {
            get => _klemmeNumberPadding;
            set { this.RaiseAndSetIfChanged(ref _klemmeNumberPadding, value); UpdateKlemmeState(); }
        }

        private string _klemmePrefix = "";
        public string KlemmePrefix
        {
            get => _klemmePrefix;
            set { this.RaiseAndSetIfChanged(ref _klemmePrefix, value); UpdateKlemmeState(); }
        }

        private string _klemmeSuffix = "";
        public string KlemmeSuffix
        {
            get => _klemmeSuffix;
            set { this.RaiseAndSetIfChanged(ref _klemmeSuffix, value); UpdateKlemmeState(); }
        }

        private double _klemmeFontSize = DefaultKlemmeFontSize;
        public double KlemmeFontSize
        {
            get => _klemmeFontSize;
            set { this.RaiseAndSetIfChanged(ref _klemmeFontSize, value); UpdateKlemmeState(); }
        }

        private bool _klemmeIsBold;
        public bool KlemmeIsBold
        {
            get => _klemmeIsBold;
            set { this.RaiseAndSetIfChanged(ref _klemmeIsBold, value); UpdateKlemmeState(); }
        }

        private int _klemmeDirectionIndex = 2;
        public int KlemmeDirectionIndex
        {
            get => _klemmeDirectionIndex;
            set { this.RaiseAndSetIfChanged(ref _klemmeDirectionIndex, value); UpdateKlemmeState(); }
        }

        private int _klemmeMirrorIndex;
        public int KlemmeMirrorIndex
        {
            get => _klemmeMirrorIndex;
            set { this.RaiseAndSetIfChanged(ref _klemmeMirrorIndex, value); UpdateKlemmeState(); }
        }

        private int _klemmeRotateIndex;
        public int KlemmeRotateIndex
        {
            get => _klemmeRotateIndex;
            set { this.RaiseAndSetIfChanged(ref _klemmeRotateIndex, value); UpdateKlemmeState(); }
        }

        /// <summary>
        /// The rows input is disabled only for direction index 3, the last entry of
        /// KlemmeDirectionNames.
        /// </summary>
        public bool KlemmeRowsEnabled => KlemmeDirectionIndex != 3;

        public string KlemmeSummary { get => _klemmeSummary; private set => this.RaiseAndSetIfChanged(ref _klemmeSummary, value); }
        private string _klemmeSummary = "";

        public string[] KlemmeDirectionNames { get; } =
        {
            Strings.Klemme_Direction_Horizontal,
            Strings.Klemme_Direction_Vertical,
            Strings.Klemme_Direction_Same,
            Strings.Klemme_Direction_SingleRow
        };

        public string[] KlemmeMirrorNames { get; } =
        {
            Strings.Klemme_Mirror_None,
            Strings.Klemme_Mirror_Horizontal,
            Strings.Klemme_Mirror_Vertical,
            Strings.Klemme_Mirror_Both
        };

        public string[] KlemmeRotateNames { get; } =
        {
            Strings.Klemme_Rotate_0,
            Strings.Klemme_Rotate_90,
            Strings.Klemme_Rotate_180,
            Strings.Klemme_Rotate_270
        };

        /// <summary>
        /// This flag is updated only by UpdateKlemmeState, and GenerateKlemme does not check it
        /// itself.
        /// </summary>
        public bool CanGenerateKlemme { get => _canGenerateKlemme; private set => this.RaiseAndSetIfChanged(ref _canGenerateKlemme, value); }
        private bool _canGenerateKlemme = true;

        public KlemmeSettingsViewModel(IKlemmeGeneratorService klemmeGenerator, IStackElementsService stackService)
        {
            _klemmeGenerator = klemmeGenerator;
            _stackService = stackService;
            GenerateKlemmeCommand = ReactiveCommand.Create(GenerateKlemme);
            KlemmeResetCommand = ReactiveCommand.Create(ResetKlemme);
        }

        /// <summary>
        /// Numeric inputs are doubles and are rounded with Math.Round's default to-even rule, so
        /// 2.5 becomes 2 and 3.5 becomes 4. Index values are clamped to 0..3 before they are cast,
        /// so an index of 7 becomes direction or mirror 3. The rotate index is multiplied by 90, so
        /// index 2 gives 180 degrees. Null prefix or suffix text becomes "".
        /// </summary>
        private KlemmeGenerateOptions BuildKlemmeOptions()
        {
            return new KlemmeGenerateOptions
            {
                Rows = (int)Math.Round(KlemmeRows),
                Columns = (int)Math.Round(KlemmeColumns),
                StartNumber = (int)Math.Round(KlemmeStartNumber),
                Step = (int)Math.Round(KlemmeStep),
                NumberPadding = (int)Math.Round(KlemmeNumberPadding),
                Prefix = KlemmePrefix ?? "",
                Suffix = KlemmeSuffix ?? "",
                Direction = (KlemmeDirection)Math.Clamp(KlemmeDirectionIndex, 0, 3),
                Mirror = (KlemmeMirror)Math.Clamp(KlemmeMirrorIndex, 0, 3),
                RotateAngle = Math.Clamp(KlemmeRotateIndex, 0, 3) * 90,
                FontSize = KlemmeFontSize,
                IsBold = KlemmeIsBold
            };
        }

        /// <summary>
        /// This runs after every setter, even when the value did not change, and it is not called
        /// from the constructor, so KlemmeSummary stays "" until the first property is set.
        /// </summary>
        private void UpdateKlemmeState()
        {
            var options = BuildKlemmeOptions();
            var range = _klemmeGenerator.GetMarkingRange(options);
            // The Same direction uses a format with a fourth argument, the total cell count, next
            // to the first, last and unique values.
            KlemmeSummary = options.Direction == KlemmeDirection.Same
                ? string.Format(Strings.Klemme_Summary_Repeats, range.First, range.Last, range.UniqueCount, range.TotalCells)
                : string.Format(Strings.Klemme_Summary, range.First, range.Last, range.UniqueCount);

            // The limits apply to the rounded values. For example, 200.4 columns rounds to 200 and
            // is allowed, while 200.6 rounds to 201 and is blocked. A step of 0.4 rounds to 0 and
            // is also blocked.
            var canGenerate = options.Rows >= 1 && options.Columns >= 1 && options.Columns <= MaxKlemmeColumns && options.Step >= 1;
            if (CanGenerateKlemme != canGenerate)
                CanGenerateKlemme = canGenerate;
            // KlemmeRowsEnabled is computed from the direction index and has no setter of its own,
            // so its change has to be raised here.
            this.RaisePropertyChanged(nameof(KlemmeRowsEnabled));
        }

        /// <summary>
        /// The batch wraps the clear, the adds and the IsCombinedWidth change together, so the old
        /// contents are fully replaced by this run's elements.
        /// </summary>
        private void GenerateKlemme()
        {
            var options = BuildKlemmeOptions();
            var generatedElements = _klemmeGenerator.Generate(options);
            _stackService.BeginBatch();
            _stackService.Clear(false);
            foreach (var item in generatedElements)
                _stackService.ListStackElements.Add(item);
            _stackService.IsCombinedWidth = true;
            _stackService.EndBatch();
        }

        /// <summary>
        /// Each assignment goes through a setter, so UpdateKlemmeState runs once per property and
        /// briefly sees mixed old and new values. Only the final state matches all the defaults.
        /// Rows, columns, start number and font size come from the constants, and the remaining
        /// values are written as literals equal to the field initializers.
        /// </summary>
        private void ResetKlemme()
        {
            KlemmeRows = DefaultKlemmeRows;
            KlemmeColumns = DefaultKlemmeColumns;
            KlemmeStartNumber = DefaultKlemmeStartNumber;
            KlemmeStep = 1;
            KlemmeNumberPadding = 0;
            KlemmePrefix = "";
            KlemmeSuffix = "";
            KlemmeDirectionIndex = 2;
            KlemmeMirrorIndex = 0;
            KlemmeRotateIndex = 0;
            KlemmeFontSize = DefaultKlemmeFontSize;
            KlemmeIsBold = false;
        }
    }
}
