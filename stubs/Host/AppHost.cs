// Stand-in for the Android head (MainActivity): initialises Xamarin.Forms for this machine,
// registers the platform's services, creates and starts the App, prints each page that becomes
// current and each alert, action sheet and prompt, and answers them through Answer.
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace GeoInstallerX.Host
{
    /// <summary>A dialog the app shows: its kind (alert, sheet, prompt), texts and buttons.</summary>
    public class Dialog
    {
        public string Kind;
        public string Title;
        public string Message;
        public string[] Buttons;

        public override string ToString() => $"[{Kind}] {Title}: {Message} [{string.Join(" | ", Buttons)}]";
    }

    public static class AppHost
    {
        public static MainLoop Loop { get; } = new MainLoop();

        /// <summary>Gives the button to press (or, for a prompt, the text to enter; null cancels).</summary>
        public static Func<Dialog, Task<string>> Answer { get; set; } = AnswerFromConsole;

        /// <summary>Every line the host prints (pages and dialogs), for a caller to read back.</summary>
        public static event Action<string> Printed;

        private static bool _initialised;

        public static void Init()
        {
            if (_initialised) return;
            _initialised = true;
            Device.PlatformServices = new PlatformServices(Loop);
            Device.Info = new ScreenInfo();
            // The screen's size and density, as the head gives them to the app.
            App.DisplayScreenWidth = Device.Info.ScaledScreenSize.Width;
            App.DisplayScreenHeight = Device.Info.ScaledScreenSize.Height;
            App.DisplayScaleFactor = Device.Info.ScalingFactor;
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
            DependencyService.RegisterSingleton<IDeserializer>(new PropertiesFile());
            DependencyService.RegisterSingleton<ILocalise>(new HostLocalise());
            DependencyService.RegisterSingleton<ILocationStatus>(new HostLocationStatus());

            MessagingCenter.Subscribe<Page, AlertArguments>(Loop, Page.AlertSignalName, async (page, args) =>
            {
                var buttons = new[] { args.Accept, args.Cancel }.Where(b => b != null).ToArray();
                var answer = await Ask(new Dialog { Kind = "alert", Title = args.Title, Message = args.Message, Buttons = buttons });
                args.SetResult(args.Accept != null && answer == args.Accept);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Loop, Page.ActionSheetSignalName, async (page, args) =>
            {
                var buttons = new[] { args.Destruction }.Concat(args.Buttons ?? new string[0]).Append(args.Cancel).Where(b => b != null).ToArray();
                args.SetResult(await Ask(new Dialog { Kind = "sheet", Title = args.Title, Message = "", Buttons = buttons }));
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(Loop, Page.PromptSignalName, async (page, args) =>
            {
                var buttons = new[] { args.Accept, args.Cancel }.Where(b => b != null).ToArray();
                args.SetResult(await Ask(new Dialog { Kind = "prompt", Title = args.Title, Message = args.Message, Buttons = buttons }));
            });
        }

        /// <summary>Creates the App on the main loop, as LoadApplication(new App()) does, and starts it.</summary>
        public static Task<App> StartApp()
        {
            Init();
            return Loop.Invoke(() =>
            {
                var app = new App();
                Track(app);
                app.SendStart();
                if (app.MainPage != null)
                {
                    EnableTree(app.MainPage);
                    app.MainPage.SendAppearing();
                }
                return app;
            });
        }

        /// <summary>Sends the app to sleep on the main loop, as leaving it on a phone does.</summary>
        public static void Sleep()
            => Loop.Invoke(() => Application.Current?.SendSleep()).Wait(TimeSpan.FromSeconds(2));

        private static async Task<string> Ask(Dialog dialog)
        {
            Print(dialog.ToString());
            var answer = await Answer(dialog);
            Print("  -> " + (answer ?? "(cancel)"));
            return answer;
        }

        private static Task<string> AnswerFromConsole(Dialog dialog)
        {
            return Task.Run(() =>
            {
                var line = Console.ReadLine();
                if (dialog.Kind == "prompt") return line;
                return string.IsNullOrWhiteSpace(line) || !dialog.Buttons.Contains(line.Trim()) ? dialog.Buttons.FirstOrDefault() : line.Trim();
            });
        }

        private static void Print(string line)
        {
            Console.WriteLine(line);
            Printed?.Invoke(line);
        }

        /// <summary>
        /// Does what the platform's renderers do for pages: enables each element as it is added,
        /// and sends Appearing / Disappearing as pages are shown, pushed, popped and switched.
        /// </summary>
        private static void Track(Application app)
        {
            app.DescendantAdded += (s, e) => Enable(e.Element);
            app.PageAppearing += (s, page) => Print($"[page] {page.Title} ({page.GetType().Name})");
            app.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage) && app.MainPage != null)
                {
                    EnableTree(app.MainPage);
                    app.MainPage.SendAppearing();
                }
            };
            app.ModalPushed += (s, e) =>
            {
                EnableTree(e.Modal);
                // The app's loading dialog stands for a phone's popup, which leaves the page under it shown.
                if (e.Modal.GetType().Name != "LoadingPage")
                    Below(app, e.Modal)?.SendDisappearing();
                e.Modal.SendAppearing();
            };
            app.ModalPopped += (s, e) =>
            {
                e.Modal.SendDisappearing();
                Current(app)?.SendAppearing();
            };
        }

        private static Page Below(Application app, Page modal)
        {
            var stack = app.MainPage.Navigation.ModalStack;
            int index = stack.ToList().IndexOf(modal);
            return index > 0 ? stack[index - 1] : app.MainPage;
        }

        /// <summary>The page on top: the last modal page, or the main page.</summary>
        public static Page Current(Application app)
            => app.MainPage?.Navigation.ModalStack.LastOrDefault() ?? app.MainPage;

        private static void EnableTree(Element element)
        {
            Enable(element);
            foreach (var child in element.Descendants())
                Enable(child);
        }

        private static void Enable(Element element)
        {
            if (element is VisualElement visual)
                visual.IsPlatformEnabled = true;
            if (element is NavigationPage navigation && !navigation.IsSet(TrackedProperty))
            {
                navigation.SetValue(TrackedProperty, true);
                navigation.Pushed += (s, e) => { Previous(navigation, e.Page)?.SendDisappearing(); e.Page.SendAppearing(); };
                navigation.Popped += (s, e) => { e.Page.SendDisappearing(); navigation.CurrentPage?.SendAppearing(); };
                navigation.PoppedToRoot += (s, e) => navigation.CurrentPage?.SendAppearing();
            }
            if (element is TabbedPage tabs && !tabs.IsSet(TrackedProperty))
            {
                tabs.SetValue(TrackedProperty, true);
                tabs.PropertyChanging += (s, e) => { if (e.PropertyName == nameof(TabbedPage.CurrentPage)) tabs.CurrentPage?.SendDisappearing(); };
                tabs.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(TabbedPage.CurrentPage)) tabs.CurrentPage?.SendAppearing(); };
            }
        }

        private static Page Previous(NavigationPage navigation, Page page)
        {
            var stack = navigation.Navigation.NavigationStack.ToList();
            int index = stack.IndexOf(page);
            return index > 0 ? stack[index - 1] : null;
        }

        private static readonly BindableProperty TrackedProperty =
            BindableProperty.CreateAttached("HostTracked", typeof(bool), typeof(AppHost), false);
    }
}
