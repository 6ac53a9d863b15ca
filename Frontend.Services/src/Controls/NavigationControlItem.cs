namespace Frontend.Services.Controls
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Implementation of a NavigationControlItem.
    /// </summary>
    [TemplateVisualState(Name = "Normal", GroupName = CommonStatesGroupName)]
    [TemplateVisualState(Name = "MouseOver", GroupName = CommonStatesGroupName)]
    [TemplateVisualState(Name = "Disabled", GroupName = CommonStatesGroupName)]
    [TemplateVisualState(Name = "Expanded", GroupName = ExpansionStatesGroupName)]
    [TemplateVisualState(Name = "Collapsed", GroupName = ExpansionStatesGroupName)]
    [TemplateVisualState(Name = "Compacted", GroupName = ExpansionStatesGroupName)]
    [TemplateVisualState(Name = "Inactive", GroupName = TrackingStatesGroupName)]
    [TemplateVisualState(Name = "Active", GroupName = TrackingStatesGroupName)]
    [TemplateVisualState(Name = "Focused", GroupName = FocusStatesGroupName)]
    [TemplateVisualState(Name = "Unfocused", GroupName = FocusStatesGroupName)]
    public class NavigationControlItem : Button
    {
        #region defines

        /// <summary>
        /// These group names must match the VisualStateGroup names in the control template. The
        /// TemplateVisualState attributes on the class use them, while repeating each state name as
        /// a literal, so a rename has to touch both places.
        /// </summary>
        internal const string CommonStatesGroupName = "CommonStates";
        internal const string NormalStateName = "Normal";
        internal const string MouseOverStateName = "MouseOver";
        internal const string DisabledStateName = "Disabled";

        /// <summary>
        /// Expanded, Collapsed and Compacted share one group, so the visual state manager shows
        /// only one of them at a time.
        /// </summary>
        internal const string ExpansionStatesGroupName = "ExpansionStates";
        internal const string ExpandedStateName = "Expanded";
        internal const string CollapsedStateName = "Collapsed";
        internal const string CompactedStateName = "Compacted";

        internal const string TrackingStatesGroupName = "TrackingStates";
        internal const string InactiveStateName = "Inactive";
        internal const string ActiveStateName = "Active";

        internal const string FocusStatesGroupName = "FocusStates";
        internal const string FocusedStateName = "Focused";
        internal const string UnfocusedStateName = "Unfocused";

        #endregion

        #region Dependency Properties

        /// <summary>
        /// Overrides the standard DependencyProperty DefaultStyleKeyProperty.
        /// </summary>
        /// <seealso cref="System.Windows.FrameworkElement.DefaultStyleKeyProperty"/>
        static NavigationControlItem()
        {
            // Without this override the item would take the plain Button style. With it, WPF looks
            // up a style keyed by this type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationControlItem), new FrameworkPropertyMetadata(typeof(NavigationControlItem)));
        }

        /// <summary>
        /// Identifies the <see cref="Title"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title",
            typeof(String),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null));

        /// <summary>
        /// Identifies the <see cref="TitleMargin"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TitleMarginProperty = DependencyProperty.Register(
            "TitleMargin",
            typeof(Thickness),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                new Thickness(0, 0, 0, 0),
                null));

        /// <summary>
        /// Identifies the <see cref="State"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
            "State",
            typeof(NavigationControlItemStateNames),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                NavigationControlItemStateNames.Collapsed,
                OnStateChanged));

        /// <summary>
        /// Identifies the <see cref="IsSelected"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            "IsSelected",
            typeof(Boolean),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                false,
                OnIsSelectedChanged));

        /// <summary>
        /// Identifies the <see cref="PrimaryImageSource"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PrimaryImageSourceProperty = DependencyProperty.Register(
            "PrimaryImageSource",
            typeof(String),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                OnPrimaryImageSourceChanged,
                null));

        /// <summary>
        /// Identifies the <see cref="PrimaryImageMargin"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PrimaryImageMarginProperty = DependencyProperty.Register(
            "PrimaryImageMargin",
            typeof(Thickness),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                new Thickness(0, 0, 0, 0),
                null));

        /// <summary>
        /// Identifies the <see cref="PrimaryImageBackgroundBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PrimaryImageBackgroundBrushProperty = DependencyProperty.Register(
            "PrimaryImageBackgroundBrush",
            typeof(Brush),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null,
                CoercePrimaryImageBackground));

        /// <summary>
        /// Identifies the <see cref="PrimaryImageWidth"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PrimaryImageWidthProperty = DependencyProperty.Register(
            "PrimaryImageWidth",
            typeof(double),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                24d,
                null,
                CoercePrimaryImageWidth));

        /// <summary>
        /// Identifies the <see cref="PrimaryImageHeight"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PrimaryImageHeightProperty = DependencyProperty.Register(
            "PrimaryImageHeight",
            typeof(double),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                24d,
                null,
                CoercePrimaryImageHeight));

        /// <summary>
        /// Identifies the <see cref="PrimaryCommand"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PrimaryCommandProperty = DependencyProperty.Register(
            "PrimaryCommand",
            typeof(System.Windows.Input.ICommand),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null));

        /// <summary>
        /// Identifies the <see cref="PrimaryCommandParameter"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PrimaryCommandParameterProperty = DependencyProperty.Register(
            "PrimaryCommandParameter",
            typeof(Object),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null));

        /// <summary>
        /// Identifies the <see cref="HasPrimaryImage"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HasPrimaryImageProperty = DependencyProperty.Register(
            "HasPrimaryImage",
            typeof(Boolean),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                false,
                null));

        /// <summary>
        /// Identifies the <see cref="HighlightWidth"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightWidthProperty = DependencyProperty.Register(
            "HighlightWidth",
            typeof(double),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                3d,
                null,
                CoerceHighlightWidth));

        /// <summary>
        /// Identifies the <see cref="HighlightBackgroundBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightBackgroundBrushProperty = DependencyProperty.Register(
            "HighlightBackgroundBrush",
            typeof(Brush),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null));

        /// <summary>
        /// Identifies the <see cref="DisabledBackgroundBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty DisabledBackgroundBrushProperty = DependencyProperty.Register(
            "DisabledBackgroundBrush",
            typeof(Brush),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null));

        /// <summary>
        /// Identifies the <see cref="DisabledForegroundBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty DisabledForegroundBrushProperty = DependencyProperty.Register(
            "DisabledForegroundBrush",
            typeof(Brush),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null));

        /// <summary>
        /// Identifies the <see cref="ActiveFontFamily"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ActiveFontFamilyProperty = DependencyProperty.Register(
            "ActiveFontFamily",
            typeof(String),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                "Segoe UI Semibold",
                null));

        /// <summary>
        /// Identifies the <see cref="ActiveBackgroundBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ActiveBackgroundBrushProperty = DependencyProperty.Register(
            "ActiveBackgroundBrush",
            typeof(Brush),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null));

        /// <summary>
        /// Identifies the <see cref="ActiveForegroundBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ActiveForegroundBrushProperty = DependencyProperty.Register(
            "ActiveForegroundBrush",
            typeof(Brush),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null));

        /// <summary>
        /// Identifies the <see cref="InactiveBackgroundBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty InactiveBackgroundBrushProperty = DependencyProperty.Register(
            "InactiveBackgroundBrush",
            typeof(Brush),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null));

        /// <summary>
        /// Identifies the <see cref="InactiveForegroundBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty InactiveForegroundBrushProperty = DependencyProperty.Register(
            "InactiveForegroundBrush",
            typeof(Brush),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null));

        /// <summary>
        /// Identifies the <see cref="InactiveBorderBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty InactiveBorderBrushProperty = DependencyProperty.Register(
            "InactiveBorderBrush",
            typeof(Brush),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                System.Windows.Media.Brushes.Black,
                null));

        /// <summary>
        /// Identifies the <see cref="HoverBackgroundBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HoverBackgroundBrushProperty = DependencyProperty.Register(
            "HoverBackgroundBrush",
            typeof(Brush),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null));

        /// <summary>
        /// Identifies the <see cref="HoverForegroundBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HoverForegroundBrushProperty = DependencyProperty.Register(
            "HoverForegroundBrush",
            typeof(Brush),
            typeof(NavigationControlItem),
            new FrameworkPropertyMetadata(
                null,
                null));

        #endregion

        #region overridden methods

        /// <summary>
        /// Applies the template and updates the visual state of the item.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // The base call comes first so the template's parts exist before the current state is
            // passed on.
            base.OnApplyTemplate();

            // State and IsSelected may be set from markup or bindings before any template exists,
            // and their change callbacks ran then. This call passes the current pair again once
            // the template is in place.
            this.SwitchVisualState(this.IsSelected, this.State);
        }

        #endregion

        #region properties

        /// <summary>
        /// Gets or sets the title of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public String Title
        {
            get { return (String)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the title margin of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Thickness TitleMargin
        {
            get
            {
                return (Thickness)GetValue(TitleMarginProperty);
            }
            set
            {
                SetValue(TitleMarginProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the state of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public NavigationControlItemStateNames State
        {
            get
            {
                // Defaults to Collapsed. Every change, including one from a binding, reaches
                // OnStateChanged with the new value.
                return (NavigationControlItemStateNames)GetValue(StateProperty);
            }
            set
            {
                SetValue(StateProperty, value);
            }
        }

        /// <summary>
        /// Implements the static callback method that is called whenever the associated <see cref="StateProperty"/> is changed.
        /// </summary>
        /// <param name="d">The NavigationControlItem whose property changed.</param>
        /// <param name="e">The old and new value of the property.</param>
        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NavigationControlItem)d).OnStateChanged(e.OldValue, e.NewValue);
        }

        /// <summary>
        /// Implements the virtual method that is called whenever the associated <see cref="StateProperty"/> is changed.
        /// </summary>
        /// <param name="oldState">The value before the value was changed.</param>
        /// <param name="newState">The value after the value was changed.</param>
        protected virtual void OnStateChanged(object oldState, object newState)
        {
            // Pairs the new State with the current IsSelected, so both inputs are always passed
            // together. The cast relies on the property type, which only admits
            // NavigationControlItemStateNames.
            this.SwitchVisualState(this.IsSelected, (NavigationControlItemStateNames)newState);
        }

        /// <summary>
        /// Single receiver for selection and expansion state. It is called when the template is
        /// applied and after each change of either property.
        /// </summary>
        private void SwitchVisualState(bool selected, NavigationControlItemStateNames expansionState)
        {
            VisualStateManager.GoToState(this, selected ? ActiveStateName : InactiveStateName, true);
            VisualStateManager.GoToState(this, expansionState.ToString(), true);
        }

        /// <summary>
        /// Gets or sets whether a NavigationControlItem is selected.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public bool IsSelected
        {
            // Defaults to false. Every change reaches OnIsSelectedChanged.
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Implements the static callback method that is called whenever the associated <see cref="IsSelectedProperty"/> is changed.
        /// </summary>
        /// <param name="d">The NavigationControlItem whose property changed.</param>
        /// <param name="e">The old and new value of the property.</param>
        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NavigationControlItem)d).OnIsSelectedChanged(e.OldValue, e.NewValue);
        }

        /// <summary>
        /// Implements the virtual method that is called whenever the associated <see cref="IsSelectedProperty"/> is changed.
        /// </summary>
        /// <param name="oldIsSelected">The value before the value was changed.</param>
        /// <param name="newIsSelected">The value after the value was changed.</param>
        protected virtual void OnIsSelectedChanged(object oldIsSelected, object newIsSelected)
        {
            // Mirrors OnStateChanged: the new selection goes with the current State.
            this.SwitchVisualState((bool)newIsSelected, this.State);
        }

        /// <summary>
        /// Gets or sets the primary image source of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public string PrimaryImageSource
        {
            // Held as a string, not an ImageSource. Each change also updates HasPrimaryImage.
            get { return (string)GetValue(PrimaryImageSourceProperty); }
            set { SetValue(PrimaryImageSourceProperty, value); }
        }

        /// <summary>
        /// Implements the static callback method that is called whenever the associated <see cref="PrimaryImageSourceProperty"/> is changed.
        /// </summary>
        /// <param name="d">The NavigationControlItem whose property changed.</param>
        /// <param name="e">The old and new value of the property.</param>
        private static void OnPrimaryImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NavigationControlItem)d).OnPrimaryImageSourceChanged(e.OldValue, e.NewValue);
        }

        /// <summary>
        /// Implements the virtual method that is called whenever the associated <see cref="PrimaryImageSourceProperty"/> is changed.
        /// </summary>
        /// <param name="oldImageSource">The value before the value was changed.</param>
        /// <param name="newImageSource">The value after the value was changed.</param>
        protected virtual void OnPrimaryImageSourceChanged(object oldImageSource, object newImageSource)
        {
            // HasPrimaryImage follows the source. Null, "" or whitespace gives false, and any
            // other text gives true. This runs only when the source changes, so with the default
            // null source the registered default false stays in place. A value set directly on
            // HasPrimaryImage lasts only until the next source change.
            this.SetValue(HasPrimaryImageProperty, !String.IsNullOrWhiteSpace((String)newImageSource));
        }

        /// <summary>
        /// Gets or sets the primary image margin of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Thickness PrimaryImageMargin
        {
            get
            {
                return (Thickness)GetValue(PrimaryImageMarginProperty);
            }
            set
            {
                SetValue(PrimaryImageMarginProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the primary image background brush of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Brush PrimaryImageBackgroundBrush
        {
            get
            {
                return (Brush)GetValue(PrimaryImageBackgroundBrushProperty);
            }
            set
            {
                SetValue(PrimaryImageBackgroundBrushProperty, value);
            }
        }

        /// <summary>
        /// Coerces the primary image background so that it differs from the background.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        /// <returns>The coerced value.</returns>
        private static object CoercePrimaryImageBackground(DependencyObject element, object value)
        {
            var primaryImageBackgroundBrush = (Brush)value;
            var currentElement = (NavigationControlItem)element;

            // A brush equal to Background under object.Equals is replaced by Foreground, so the
            // image area differs from the item. Two nulls also count as equal, so a null brush
            // with no Background set yields Foreground. Coercion runs only when this property is
            // set or re-coerced. Nothing here calls CoerceValue, so a later change of Background
            // or Foreground does not re-run it.
            if (object.Equals(primaryImageBackgroundBrush, currentElement.Background))
            {
                primaryImageBackgroundBrush = currentElement.Foreground;
            }

            return primaryImageBackgroundBrush;
        }

        /// <summary>
        /// Gets or sets the primary image width of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public double PrimaryImageWidth
        {
            get
            {
                // Defaults to 24, the same as PrimaryImageHeight.
                return (double)GetValue(PrimaryImageWidthProperty);
            }
            set
            {
                SetValue(PrimaryImageWidthProperty, value);
            }
        }

        /// <summary>
        /// Coerces the primary image width.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        /// <returns>The coerced value.</returns>
        private static object CoercePrimaryImageWidth(DependencyObject element, object value)
        {
            double primaryImageWidth = (double)value;

            if (primaryImageWidth < 0)
            {
                // 24 is the registered default of PrimaryImageWidthProperty. Keep the two in step.
                primaryImageWidth = 24;
            }

            return primaryImageWidth;
        }

        /// <summary>
        /// Gets or sets the primary image height of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public double PrimaryImageHeight
        {
            get
            {
                return (double)GetValue(PrimaryImageHeightProperty);
            }
            set
            {
                SetValue(PrimaryImageHeightProperty, value);
            }
        }

        /// <summary>
        /// Coerces the primary image height.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        /// <returns>The coerced value.</returns>
        private static object CoercePrimaryImageHeight(DependencyObject element, object value)
        {
            var primaryImageHeight = (double)value;

            if (primaryImageHeight < 0)
            {
                // 24 is the registered default of PrimaryImageHeightProperty. Keep the two in
                // step.
                primaryImageHeight = 24;
            }

            return primaryImageHeight;
        }

        /// <summary>
        /// Gets or sets the primary image command of a NavigationControlItem.
        /// </summary>
        [Category("Action")]
        [Localizability(LocalizationCategory.NeverLocalize)]
        [Bindable(true)]
        public System.Windows.Input.ICommand PrimaryCommand
        {
            // Kept apart from the inherited Button Command and CommandParameter, so both commands
            // can be set on one item.
            get { return (System.Windows.Input.ICommand)GetValue(PrimaryCommandProperty); }
            set { SetValue(PrimaryCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the primary image command parameter of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public object PrimaryCommandParameter
        {
            get
            {
                return GetValue(PrimaryCommandParameterProperty);
            }
            set
            {
                SetValue(PrimaryCommandParameterProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets whether a NavigationControlItem has a primary image.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public bool HasPrimaryImage
        {
            get
            {
                // Normally written by OnPrimaryImageSourceChanged rather than by callers.
                return (bool)GetValue(HasPrimaryImageProperty);
            }
            set
            {
                SetValue(HasPrimaryImageProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the highlight width of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public double HighlightWidth
        {
            get
            {
                // Defaults to 3.
                return (double)GetValue(HighlightWidthProperty);
            }
            set
            {
                SetValue(HighlightWidthProperty, value);
            }
        }

        /// <summary>
        /// Coerces the highlight width.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        /// <returns>The coerced value.</returns>
        private static object CoerceHighlightWidth(DependencyObject element, object value)
        {
            var highlightWidth = (double)value;

            if (highlightWidth < 0)
            {
                // 3 is the registered default of HighlightWidthProperty. Keep the two in step.
                highlightWidth = 3;
            }

            return highlightWidth;
        }

        /// <summary>
        /// Gets or sets the highlight background brush of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Brush HighlightBackgroundBrush
        {
            get
            {
                return (Brush)GetValue(HighlightBackgroundBrushProperty);
            }
            set
            {
                SetValue(HighlightBackgroundBrushProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the disabled background brush of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Brush DisabledBackgroundBrush
        {
            get
            {
                return (Brush)GetValue(DisabledBackgroundBrushProperty);
            }
            set
            {
                SetValue(DisabledBackgroundBrushProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the disabled foreground brush of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Brush DisabledForegroundBrush
        {
            get
            {
                return (Brush)GetValue(DisabledForegroundBrushProperty);
            }
            set
            {
                SetValue(DisabledForegroundBrushProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the active font family of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public String ActiveFontFamily
        {
            get
            {
                // Held as a font name string, by default Segoe UI Semibold, not as a FontFamily.
                // Binding it to a FontFamily target relies on WPF converting from string.
                return (String)GetValue(ActiveFontFamilyProperty);
            }
            set
            {
                SetValue(ActiveFontFamilyProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the active background brush of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Brush ActiveBackgroundBrush
        {
            get
            {
                return (Brush)GetValue(ActiveBackgroundBrushProperty);
            }
            set
            {
                SetValue(ActiveBackgroundBrushProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the active foreground brush of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Brush ActiveForegroundBrush
        {
            get
            {
                return (Brush)GetValue(ActiveForegroundBrushProperty);
            }
            set
            {
                SetValue(ActiveForegroundBrushProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the inactive background brush of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Brush InactiveBackgroundBrush
        {
            get
            {
                return (Brush)GetValue(InactiveBackgroundBrushProperty);
            }
            set
            {
                SetValue(InactiveBackgroundBrushProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the inactive foreground brush of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Brush InactiveForegroundBrush
        {
            get
            {
                return (Brush)GetValue(InactiveForegroundBrushProperty);
            }
            set
            {
                SetValue(InactiveForegroundBrushProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the inactive border brush of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Brush InactiveBorderBrush
        {
            get
            {
                // This is the only brush here with a non-null default, the shared, frozen
                // Brushes.Black. The other brushes default to null, which paints nothing until a
                // style or caller sets them.
                return (Brush)GetValue(InactiveBorderBrushProperty);
            }
            set
            {
                SetValue(InactiveBorderBrushProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the hover background brush of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Brush HoverBackgroundBrush
        {
            get
            {
                return (Brush)GetValue(HoverBackgroundBrushProperty);
            }
            set
            {
                SetValue(HoverBackgroundBrushProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the hover foreground brush of a NavigationControlItem.
        /// </summary>
        [Category("Content")]
        [Localizability(LocalizationCategory.Label)]
        [Bindable(true)]
        public Brush HoverForegroundBrush
        {
            get
            {
                return (Brush)GetValue(HoverForegroundBrushProperty);
            }
            set
            {
                SetValue(HoverForegroundBrushProperty, value);
            }
        } 

        #endregion
    }
}
