using System;
using System.Threading;
using System.Windows;
using Frontend.Services.Interfaces;

namespace Frontend.Services.Environment
{
    /// <summary>
    /// The tray program's WPF application, run on its own STA thread so that the bus and the
    /// scheduler keep theirs; the presentation reaches it through Application.Current.
    /// </summary>
    public class FrontendApplication : Application, IProvideApplication
    {
        public FrontendApplication()
        {
            // The controls' default templates. They are merged here rather than found through an
            // assembly ThemeInfo attribute: reading the assembly's attributes (as the string
            // resources do) would then need WPF, which Mono lacks.
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Frontend.Services;component/Themes/Generic.xaml") });
        }

        /// <summary>
        /// Creates the application on a new STA thread, runs its dispatcher there and returns it
        /// once it exists; a failure to create it is thrown here.
        /// </summary>
        public static FrontendApplication Start()
        {
            FrontendApplication application = null;
            Exception failure = null;

            using (var created = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        application = new FrontendApplication { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }

                    created.Set();
                    application?.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                created.Wait();
            }

            if (failure != null)
            {
                throw failure;
            }

            return application;
        }
    }
}
