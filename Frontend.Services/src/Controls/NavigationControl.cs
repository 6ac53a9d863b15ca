/*
 * A selector with two content slots, PrimarySection and SecondarySection, where ActiveSection
 * picks which one the template shows through the DefaultSectionStates visual state group. Section
 * contents are added to and removed from the control's logical tree as they change, so property
 * inheritance and resource lookup flow from this control into them. Switching sections only
 * changes the visual state; both contents stay attached. OnApplyTemplate picks up the optional
 * presenter parts and replays the current ActiveSection, so any newly applied template starts in
 * the matching state.
 */
namespace Frontend.Services.Controls
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using Frontend.Services.Extensions;

    [TemplatePart(Name = PrimarySectionContentPresenterPartName, Type = typeof (ContentControl))]
    [TemplatePart(Name = SecondarySectionContentPresenterPartName, Type = typeof (ContentControl))]
    [TemplateVisualState(Name = IsPrimarySectionActivatedState, GroupName = DefaultSectionStates)]
    [TemplateVisualState(Name = IsSecondarySectionActivatedState, GroupName = DefaultSectionStates)]
    public class NavigationControl : Selector
    {
        /// <summary>
        /// These names must match the element names and visual state names used in the control's
        /// template; the class attributes advertise the same names to design tools.
        /// </summary>
        internal const string PrimarySectionContentPresenterPartName = "PART_PrimarySectionContentPresenter";
        internal const string SecondarySectionContentPresenterPartName = "PART_SecondarySectionContentPresenter";
        internal const string DefaultStates = "DefaultStates";
        internal const string DefaultSectionStates = "DefaultSectionStates";
        internal const string IsPrimarySectionActivatedState = "IsPrimarySectionActivated";
        internal const string IsSecondarySectionActivatedState = "IsSecondarySectionActivated";

        public static readonly DependencyProperty PrimarySectionProperty =
            DependencyProperty.Register(nameof(PrimarySection), typeof(object), typeof(NavigationControl),
                new FrameworkPropertyMetadata(null, OnPrimarySectionChanged));

        public static readonly DependencyProperty SecondarySectionProperty =
            DependencyProperty.Register(nameof(SecondarySection), typeof(object), typeof(NavigationControl),
                new FrameworkPropertyMetadata(null, OnSecondarySectionChanged));

        /// <summary>
        /// Defaults to Primary, so a new control shows the primary section until told otherwise.
        /// </summary>
        public static readonly DependencyProperty ActiveSectionProperty =
            DependencyProperty.Register(nameof(ActiveSection), typeof(SectionNames), typeof(NavigationControl),
                new FrameworkPropertyMetadata(SectionNames.Primary, OnActiveSectionChanged));

        /// <summary>
        /// Makes WPF look up the default style keyed by this type, which is where the control's
        /// template comes from.
        /// </summary>
        static NavigationControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationControl),
                new FrameworkPropertyMetadata(typeof(NavigationControl)));
        }

        private ContentPresenter PrimarySectionContentPresenterPart { get; set; }

        private ContentPresenter SecondarySectionContentPresenterPart { get; set; }

        #region Dependency Properties

        [Bindable(true), Category("Content"), Localizability(LocalizationCategory.Label)]
        public object PrimarySection
        {
            get => GetValue(PrimarySectionProperty);
            set => SetValue(PrimarySectionProperty, value);
        }

        /// <summary>
        /// The static callbacks forward each change to the protected virtual handlers, which
        /// subclasses can override.
        /// </summary>
        private static void OnPrimarySectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NavigationControl)d).OnPrimarySectionChanged(e.OldValue, e.NewValue);
        }

        [Bindable(true), Category("Content"), Localizability(LocalizationCategory.Label)]
        public object SecondarySection
        {
            get => GetValue(SecondarySectionProperty);
            set => SetValue(SecondarySectionProperty, value);
        }

        private static void OnSecondarySectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NavigationControl)d).OnSecondarySectionChanged(e.OldValue, e.NewValue);
        }

        [Bindable(true), Category("Content"), Localizability(LocalizationCategory.Label)]
        public SectionNames ActiveSection
        {
            get => (SectionNames)GetValue(ActiveSectionProperty);
            set => SetValue(ActiveSectionProperty, value);
        }

        private static void OnActiveSectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NavigationControl)d).OnActiveSectionChanged(e.OldValue, e.NewValue);
        }

        #endregion

        #region Protected Methods

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The as-casts leave a property null when the template lacks the part or the part is
            // not a ContentPresenter; nothing here requires the parts to exist.
            PrimarySectionContentPresenterPart = GetTemplateChild(PrimarySectionContentPresenterPartName) as ContentPresenter;
            SecondarySectionContentPresenterPart = GetTemplateChild(SecondarySectionContentPresenterPartName) as ContentPresenter;
            // The new template starts in the state of the section that is active now.
            OnActiveSectionChanged(ActiveSection, ActiveSection);
        }

        protected virtual void OnPrimarySectionChanged(object oldContent, object newContent)
        {
            // The old content leaves the logical tree before the new content joins it, so replaced
            // content no longer has this control as its logical parent.
            RemoveLogicalChild(oldContent);
            AddLogicalChild(newContent);
        }

        protected virtual void OnSecondarySectionChanged(object oldContent, object newContent)
        {
            RemoveLogicalChild(oldContent);
            AddLogicalChild(newContent);
        }

        protected virtual void OnActiveSectionChanged(object oldSection, object newSection)
        {
            // The value is turned into its name and parsed back into SectionNames, which works
            // whether it arrives as the enum or another value with the same name. For example,
            // Secondary becomes "Secondary", is parsed to Secondary and goes to
            // IsSecondarySectionActivated; any value other than Primary chooses the secondary
            // state. Passing true lets the template's transitions animate the switch.
            if ((SectionNames)Enum.Parse(typeof(SectionNames), newSection.ToString()) == SectionNames.Primary)
                VisualStateManager.GoToState(this, IsPrimarySectionActivatedState, true);
            else
                VisualStateManager.GoToState(this, IsSecondarySectionActivatedState, true);
        }

        #endregion
    }
}
