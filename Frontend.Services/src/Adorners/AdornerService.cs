/*
 * Attaches and detaches adorners on the adorner layer of the element they decorate. Show removes
 * and then re-adds the adorner so that it sits once, at the top of the layer. If no layer can be
 * found yet, Show queues one more attempt on the dispatcher at Loaded priority, and gives up
 * silently if that attempt also finds none. For a window, GetAdornerLayer falls back to the first
 * AdornerDecorator among the window's visual descendants.
 */
namespace Frontend.Services.Adorners
{
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Threading;
    using Frontend.Services.Extensions;

    public static class AdornerService
	{
        public static void Show(Adorner adorner)
        {
            Show(adorner, true);
        }

        public static void Remove(Adorner adorner)
        {
            var layer = GetAdornerLayer(adorner.AdornedElement);
            layer?.Remove(adorner);
        }

        public static AdornerLayer GetAdornerLayer(UIElement adornedElement)
        {
            var window = adornedElement as Window;
            if (window != null)
            {
                var layer = AdornerLayer.GetAdornerLayer(adornedElement);
                if (layer == null)
                {
                    // The standard lookup searches the element's ancestors, so for a window it can
                    // come back empty. The decorator inside the window's own visual tree is
                    // searched for instead.
                    var adornerDecorator = window.FirstOrDefaultRecursiveVisualChild<AdornerDecorator>();
                    if (adornerDecorator == null)
                        return null;
                    layer = adornerDecorator.AdornerLayer;
                }
                return layer;
            }
            return AdornerLayer.GetAdornerLayer(adornedElement);
        }

        static void Show(Adorner adorner, bool retry)
        {
            var layer = GetAdornerLayer(adorner.AdornedElement);
            if (layer != null)
            {
                // Removing first means a repeated Show never adds the same adorner twice, and the
                // add puts it last in the layer.
                layer.Remove(adorner);
                layer.Add(adorner);
            }
            else if (retry)
            {
                #pragma warning disable S3958 // Intentional fire and forget
                // Loaded priority runs after layout and loading, when the element may have a
                // layer. The callback passes retry as false, which limits this to one deferred
                // attempt.
                adorner.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new DispatcherOperationCallback(ShowAdornerOperation), new object[] { adorner });
                #pragma warning restore S3958 // Intentional fire and forget
            }
        }

        static object ShowAdornerOperation(object arg)
        {
            Show((Adorner)((object[])arg)[0], false);
            return null;
        }
    }
}
