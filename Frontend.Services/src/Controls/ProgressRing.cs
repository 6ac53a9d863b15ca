/*
 * A templated busy indicator that turns its IsActive flag into the Active or Inactive visual state
 * of the template's container border. Changes are ignored until a template has supplied that
 * border. OnApplyTemplate looks up the border and replays the current IsActive value, so a new
 * template shows the right state from the start.
 */
namespace Frontend.Services.Controls
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;

    [TemplatePart(Name = ContainerBorderPartName, Type = typeof (Border))]
    [TemplateVisualState(Name = ActiveState, GroupName = ActiveStates)]
    [TemplateVisualState(Name = InactiveState, GroupName = ActiveStates)]
    public class ProgressRing : Control
    {
        internal const string ContainerBorderPartName = "PART_ContainerBorder";
        internal const string ActiveStates = "ActiveStates";
        internal const string ActiveState = "Active";
        internal const string InactiveState = "Inactive";

        /// <summary>
        /// Defaults to false, so a ring starts in the Inactive state.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ProgressRing),
                new FrameworkPropertyMetadata(false, OnIsActiveChanged));

        static ProgressRing()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressRing),
                new FrameworkPropertyMetadata(typeof(ProgressRing)));
        }

        private Border ContainerBorderPart { get; set; }

        [Bindable(true), Category("Content"), Localizability(LocalizationCategory.Label)]
        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ProgressRing)d).OnIsActiveChanged(e.OldValue, e.NewValue);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If the template has no Border with this name, the property stays null. The ring then
            // never changes state.
            ContainerBorderPart = GetTemplateChild(ContainerBorderPartName) as Border;
            // Only the new value is read, so null is passed for the old one.
            OnIsActiveChanged(null, IsActive);
        }

        protected virtual void OnIsActiveChanged(object oldValue, object newValue)
        {
            if (ContainerBorderPart == null)
            {
                return;
            }

            // GoToElementState reads the state groups attached to the border itself rather than to
            // the control's template root. Passing false switches the state without transition
            // animations. For example, true selects Active and false selects Inactive.
            VisualStateManager.GoToElementState(ContainerBorderPart,
                (bool)newValue ? ActiveState : InactiveState, false);
        }
    }
}
