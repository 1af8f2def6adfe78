/*
 * Models one stack of Element rows for the view. It keeps the rows in an observable collection,
 * derives on-screen and image pixel sizes from Width, Height and orientation, and splits
 * VisualHeight among the rows by their HeightRatio. It subscribes to every row it holds, so row
 * edits and collection changes recompute sizes, raise StateHash and fire ContentChanged. A
 * rendered Bitmap is cached together with the StateHash it was made from, and IsDirty compares the
 * two to tell when a new render is needed. When the last row removes itself, or DeleteElement
 * runs, CollectionChanged hands this stack to its owner.
 */
using Avalonia.Media.Imaging;
using DynamicData.Binding;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive;

namespace MultiTables.Models
{
    public class StackElements : ReactiveObject
    {
        // --- ПРИВАТНЫЕ ПОЛЯ ---

        private bool _isPrinting = true;
        private int _borderThick = 5;
        private bool _isShowBorder = true;

        // Поля для логики
        private ObservableCollection<Element> _elementsList = new();
        private int _index;
        private double _width = 50;
        /// <summary>
        /// Matches the default Width of 50 in horizontal layout: (int)(50 * 4.5) + 36 = 261.
        /// </summary>
        private double _visualWidth = 261;

        private const string DefaultText = "1";

        // КЭШ КАРТИНКИ
        private Bitmap? _cachedImage;
        public Bitmap? CachedImage
        {
            get => _cachedImage;
            set
            {
                // Assigning the bitmap already held returns early, so no change event fires and
                // the image in use is not disposed.
                if (EqualityComparer<Bitmap>.Default.Equals(_cachedImage, value))
                    return;

                var old = _cachedImage;
                _cachedImage = value;
                this.RaisePropertyChanged(nameof(CachedImage));

                // The old bitmap is disposed only after the change notification, so bindings move
                // to the new image first.
                if (old is not null)
                    old.Dispose();
            }
        }


        public void ApplyRenderedImage(Bitmap? image, int hash)
        {
            // The hash is stored before the image is assigned, so when CachedImage raises its
            // change, IsDirty already reads false for the state the image was rendered from.
            _lastRenderedHash = hash;
            CachedImage = image;
        }


        internal void ResetCache()
        {
            // The field is written directly instead of through the setter, so the previous bitmap
            // is not disposed here. The zeroed hash makes IsDirty true unless StateHash is itself
            // 0.
            _cachedImage = null;
            _lastRenderedHash = 0;
            this.RaisePropertyChanged(nameof(CachedImage));
        }



        /// <summary>
        /// StateHash is recomputed on each read, so every check walks all elements.
        /// </summary>
        public bool IsDirty => StateHash != _lastRenderedHash;


        private int _lastRenderedHash;


        // --- СВОЙСТВА ---

        public const double VisualScale = 4.5;
        /// <summary>
        /// Extra pixels added to VisualWidth beyond the scaled size, in both orientations.
        /// </summary>
        private const int MarginElement= 36;

        public bool IsPrinting
        {
            get => _isPrinting;
            set => this.RaiseAndSetIfChanged(ref _isPrinting, value);
        }

        public bool IsVertical
        {
            get => _isVertical;
            set
            {
                // Orientation swaps whether Width or Height feeds the image width, so both image
                // sizes are announced.
                this.RaiseAndSetIfChanged(ref _isVertical, value);
                this.RaisePropertyChanged(nameof(ImageWidth));
                this.RaisePropertyChanged(nameof(ImageHeight));
            }
        }
        private bool _isVertical = false;
        private int _borderRadius;
        public int BorderRadius
        {
            get => _borderRadius;
            set
            {
                this.RaiseAndSetIfChanged(ref _borderRadius, value);
                // BorderRadius is part of StateHash, so listeners are told the hash changed and
                // can see the cached image is stale.
                this.RaisePropertyChanged(nameof(StateHash));
            }
        }
        public int BorderThick
        {
            get => _borderThick;
            set
            {
                this.RaiseAndSetIfChanged(ref _borderThick, value);
                this.RaisePropertyChanged(nameof(StateHash));
            }
        }
        public bool IsShowBorder
        {
            get => _isShowBorder;
            set => this.RaiseAndSetIfChanged(ref _isShowBorder, value);
        }
        /// <summary>
        /// Folds the stack's own layout fields and each element's StateHash in list order, so
        /// reordering rows changes the value. HashCode.Combine is seeded per process, so values are
        /// only comparable within one run.
        /// </summary>
        public int StateHash =>
            ElementsList.Aggregate(
                HashCode.Combine(Height, Width, IsVertical, IsPrinting,
                                 IsShowBorder, BorderRadius, BorderThick),
                (acc, el) => HashCode.Combine(acc, el.StateHash));


        public ReactiveCommand<Unit, Unit> AddRowCommand { get; }
        public ObservableCollection<Element> ElementsList
        {
            get => _elementsList;
            set
            {
                // The same instance is skipped, so its handlers are not detached and reattached.
                if (_elementsList == value) return;

                // Handlers move from the old collection to the new one, so the old list's rows
                // stop driving this stack.
                UnsubscribeCollectionEvents(_elementsList);
                this.RaiseAndSetIfChanged(ref _elementsList, value);
                SubscribeCollectionEvents(_elementsList);
                RecalculationSizes();
            }
        }
        public int Index
        {
            get => _index;
            set => this.RaiseAndSetIfChanged(ref _index, value);
        }

        /// <summary>
        /// Pixel width of the rendered image: Width scaled by 4.5, or Height when vertical. For
        /// example, horizontal Width 50 gives 225.
        /// </summary>
        public int ImageWidth
        {
            get
            {
                return IsVertical ? (int)(Height * VisualScale) : (int)(Width * VisualScale);
            }
        }

        public int ImageHeight
        {
            get
            {
                return IsVertical ? (int)(Width * VisualScale) : (int)(Height * VisualScale);
            }
        }

        public double Width
        {
            get => _width;
            set
            {
                this.RaiseAndSetIfChanged(ref _width, value);
                // In vertical layout Width drives the on-screen height and Height the on-screen
                // width; only VisualWidth gets the margin.
                if (IsVertical)
                    VisualHeight = (int)(Width * VisualScale); //visual in width, and in code vise versa
                else
                    VisualWidth = (int)(Width * VisualScale) + MarginElement;
                this.RaisePropertyChanged(nameof(ImageWidth));
                this.RaisePropertyChanged(nameof(ImageHeight));
                RecalculationSizes();
            }
        }

        public double VisualWidth
        {
            get => _visualWidth;
            set
            {
                this.RaiseAndSetIfChanged(ref _visualWidth, value);
                RecalculationSizes();
            }
        }

        private double _height;

        public double Height
        {
            get => _height;
            set
            {
                this.RaiseAndSetIfChanged(ref _height, value);

                // Mirror of the Width setter: when vertical, Height becomes the on-screen width
                // plus the margin.
                if (IsVertical)
                    VisualWidth = (int)(Height * VisualScale) + MarginElement; //visual in width, and in code vise versa
                else
                    VisualHeight = (int)(Height * VisualScale);

                this.RaisePropertyChanged(nameof(ImageWidth));
                this.RaisePropertyChanged(nameof(ImageHeight));
                RecalculationSizes();
            }
        }

        private double _visualHeight;

        public double VisualHeight
        {
            get => _visualHeight;
            set
            {
                this.RaiseAndSetIfChanged(ref _visualHeight, value);
                RecalculationSizes();
            }
        }

        /// <summary>
        /// Raised after membership changes and whenever an element reports a new StateHash.
        /// </summary>
        public event Action? ContentChanged;
        public ReactiveCommand<Unit, Unit> DeleteElement { get; }

        public event Action<StackElements>? CollectionChanged; //This event is function that delete this element, donnt rename this api
        public event Action? ElementsCleared;

        public StackElements()
        {
            // Attaches to the initial empty collection, so rows added later are wired by
            // ElementsList_CollectionChanged.
            SubscribeCollectionEvents(_elementsList);

            AddRowCommand = ReactiveCommand.Create(() =>
            {

                // Caps the stack at 10 rows; further invocations do nothing.
                if (_elementsList.Count >= 10) return;

                var newElement = new Element();
                // The collection handler then detaches and reattaches RemoveElement, so the row
                // ends with a single subscription.
                newElement.RequestRemoveSelf += RemoveElement;

                // Each new row starts with one section holding DefaultText.
                newElement.Sections.Add(new Section { Text = DefaultText });

                _elementsList.Add(newElement);
                RecalculationSizes();

            });

            DeleteElement = ReactiveCommand.Create(() =>
            {

                foreach (var element in _elementsList)
                {
                    // Each row is notified and detached before Clear, because the Reset raised by
                    // Clear carries no OldItems for ElementsList_CollectionChanged to unsubscribe.
                    element.NotifyRemoved();
                    element.RequestRemoveSelf -= RemoveElement;
                }

                _elementsList.Clear();
                // Hands this stack to the owner's CollectionChanged handler, then signals
                // ElementsCleared.
                CollectionChanged?.Invoke(this);
                ElementsCleared?.Invoke();
            });

        }
        // --- ЛОГИКА ---
        private void SubscribeCollectionEvents(ObservableCollection<Element> collection)
        {
            collection.CollectionChanged += ElementsList_CollectionChanged;
            foreach (var el in collection)
            {
                // Removing before adding keeps a row from holding two RemoveElement subscriptions
                // when it is wired more than once.
                el.RequestRemoveSelf -= RemoveElement;
                el.RequestRemoveSelf += RemoveElement;
                el.PropertyChanged += OnElementPropertyChanged;
            }
        }
        private void UnsubscribeCollectionEvents(ObservableCollection<Element> collection)
        {
            collection.CollectionChanged -= ElementsList_CollectionChanged;
            foreach (var el in collection)
            {
                el.RequestRemoveSelf -= RemoveElement;
                el.PropertyChanged -= OnElementPropertyChanged;
            }
        }

        private void ElementsList_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset, as raised by Clear, carries neither NewItems nor OldItems, so then only
            // sizing and notification run.
            if (e.NewItems != null)
            {
                foreach (Element el in e.NewItems)
                {
                    el.RequestRemoveSelf -= RemoveElement;
                    el.RequestRemoveSelf += RemoveElement;
                    el.PropertyChanged += OnElementPropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (Element el in e.OldItems)
                {
                    el.RequestRemoveSelf -= RemoveElement;
                    el.PropertyChanged -= OnElementPropertyChanged;
                }
            }
            RecalculationSizes();
            this.RaisePropertyChanged(nameof(StateHash));
            ContentChanged?.Invoke();
        }
        private void OnElementPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change of an element's StateHash is forwarded; other element properties leave
            // this stack's hash and ContentChanged alone.
            if (e.PropertyName == nameof(Element.StateHash))
            {
                this.RaisePropertyChanged(nameof(StateHash));
                ContentChanged?.Invoke();
            }
        }

        private void RemoveElement(Element element)
        {
            // Removal raises ElementsList_CollectionChanged, which detaches the row's handlers and
            // recomputes sizes.
            if (_elementsList.Contains(element))
                _elementsList.Remove(element);
            // An empty stack asks its owner, through CollectionChanged, to remove it.
            if (_elementsList.Count <= 0)
                CollectionChanged?.Invoke(this);
            RecalculationSizes();
        }

        /// <summary>
        /// Splits VisualHeight among rows by HeightRatio after 2-unit gaps between neighbours. An
        /// empty list or a ratio sum of zero or less leaves row heights untouched.
        /// </summary>
        public void RecalculationSizes()
        {
            int count = _elementsList?.Count ?? 0;
            if (count == 0 || _elementsList == null) return;

            double totalRatio = _elementsList.Sum(e => e.HeightRatio);
            if (totalRatio <= 0) return;

            // Example: VisualHeight 100 and three rows with ratios 1, 1, 2 give gaps (3-1)*2 = 4
            // and 96 available, so the rows get 24, 24 and 48.
            double totalMarginsHeight = (count - 1) * 2;

            double availableHeight = VisualHeight - totalMarginsHeight;
            // Keeps at least one unit per row when VisualHeight is smaller than the gaps.
            if (availableHeight < count) availableHeight = count;

            foreach (var el in _elementsList)
            {
                // Пропорция: ( Высота_Родителя - Разрывы ) * (Мой_Коэфф / Сумма_Коэфф)
                double myVisualHeight = (availableHeight * el.HeightRatio) / totalRatio;

                // Each row gets at least 1, so a row with a zero ratio is still sized 1.
                el.VisualHeight = Math.Max(myVisualHeight, 1);
            }
        }
    }
}
