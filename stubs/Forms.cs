// Stand-in for Xamarin.Forms.Platform.Android, the Android platform of Xamarin.Forms (the netstandard
// core is the real package): Forms.Init gives the core its platform services and system resources,
// FormsApplicationActivity shows the application's main page (the host prints it and taps its labels),
// ButtonRenderer gives a Forms Button a native Android button, found through [assembly: ExportRenderer].
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
	public static class Forms
	{
		public static bool IsInitialized { get; private set; }
		public static Context Context { get; private set; }

		public static void Init(Context activity, Bundle bundle)
		{
			Context = activity;
			if (IsInitialized)
				return;
			Device.PlatformServices = new AndroidPlatformServices();
			DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
			IsInitialized = true;
		}
	}

	// As in Xamarin.Forms, the first type is the element's, the second the renderer's.
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class ExportRendererAttribute : HandlerAttribute
	{
		public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
		{
			ElementType = handler;
			RendererType = target;
		}

		public Type ElementType { get; private set; }
		public Type RendererType { get; private set; }
	}
}

namespace Xamarin.Forms.Platform.Android
{
	class SystemResourcesProvider : ISystemResourcesProvider
	{
		public IResourceDictionary GetSystemResources()
		{
			return new ResourceDictionary();
		}
	}

	class AndroidPlatformServices : IPlatformServices
	{
		public bool IsInvokeRequired {
			get { return Looper.MainLooper != null && Looper.MyLooper() != Looper.MainLooper; }
		}

		public string RuntimePlatform { get { return Device.Android; } }

		/// <summary>
		/// Xamarin.Forms on Android reports the system's light or dark mode; this stub always gives
		/// Unspecified.
		/// </summary>
		public OSAppTheme RequestedTheme { get { return OSAppTheme.Unspecified; } }

		public void BeginInvokeOnMainThread(Action action)
		{
			if (Looper.MainLooper != null)
				AndroidHost.Post(action);
			else
				action();
		}

		public Ticker CreateTicker()
		{
			return new AndroidTicker();
		}

		public Assembly[] GetAssemblies()
		{
			return AppDomain.CurrentDomain.GetAssemblies();
		}

		public string GetHash(string input)
		{
			return GetMD5Hash(input);
		}

		public string GetMD5Hash(string input)
		{
			using (MD5 md5 = MD5.Create())
				return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
		}

		// Android's sizes in sp.
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
		{
			switch (size) {
			case NamedSize.Micro: return 10;
			case NamedSize.Small: return 14;
			case NamedSize.Medium: return 17;
			case NamedSize.Large: return 22;
			case NamedSize.Body: return 16;
			case NamedSize.Caption: return 12;
			case NamedSize.Header: return 96;
			case NamedSize.Title: return 24;
			case NamedSize.Subtitle: return 16;
			}
			return 14;
		}

		public Color GetNamedColor(string name)
		{
			return Color.Default;
		}

		public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
		{
			return Task.Run(() => (Stream)new MemoryStream(new WebClient().DownloadData(uri)), cancellationToken);
		}

		/// <summary>
		/// Xamarin.Forms on Android gives the app's isolated storage here; this stub throws for any
		/// call.
		/// </summary>
		public IIsolatedStorageFile GetUserStoreForApplication()
		{
			throw new NotSupportedException();
		}

		public void OpenUriAction(Uri uri)
		{
			AndroidHost.Print("intent: android.intent.action.VIEW " + uri);
		}

		public void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			new Handler(Looper.MainLooper).PostDelayed(() => {
				if (callback())
					StartTimer(interval, callback);
			}, (long)interval.TotalMilliseconds);
		}

		public void QuitApplication()
		{
		}

		// A plain text estimate: no fonts are drawn here.
		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
		{
			Label label = view as Label;
			string text = label != null ? label.Text ?? "" : "";
			double size = label != null ? label.FontSize : 14;
			string[] lines = text.Split('\n');
			return new SizeRequest(new Size(lines.Max(l => l.Length) * size * 0.6, lines.Length * size * 1.2));
		}
	}

	class AndroidTicker : Ticker
	{
		Timer timer;

		protected override void EnableTimer()
		{
			timer = new Timer(_ => Device.BeginInvokeOnMainThread(() => SendSignals()), null, 16, 16);
		}

		protected override void DisableTimer()
		{
			if (timer != null)
				timer.Dispose();
			timer = null;
		}
	}

	public class FormsApplicationActivity : Activity
	{
		Xamarin.Forms.Application application;

		public Xamarin.Forms.Application CurrentApplication { get { return application; } }
		public Page CurrentPage { get; private set; }

		protected void LoadApplication(Xamarin.Forms.Application application)
		{
			if (application == null)
				throw new ArgumentNullException("application");
			this.application = application;
			Xamarin.Forms.Application.Current = application;
			application.PropertyChanged += (s, e) => {
				if (e.PropertyName == "MainPage")
					CurrentPage = application.MainPage;
			};
			CurrentPage = application.MainPage;
		}

		// The page as text: each element by type, a layout's background colour, a label's text.
		public string Describe()
		{
			return AndroidHost.Invoke(() => {
				StringBuilder sb = new StringBuilder();
				if (CurrentPage != null)
					Describe(CurrentPage, 0, sb);
				return sb.ToString();
			});
		}

		static void Describe(Element e, int depth, StringBuilder sb)
		{
			sb.Append(new string(' ', depth * 2)).Append(e.GetType().Name);
			VisualElement v = e as VisualElement;
			if (v != null && v.BackgroundColor != Color.Default)
				sb.Append(" background=").Append(ColorName(v.BackgroundColor));
			Label label = e as Label;
			if (label != null)
				sb.Append(" text=\"").Append((label.Text ?? "").Replace("\\", "\\\\").Replace("\n", "\\n")).Append("\"");
			sb.Append('\n');
			foreach (Element child in e.LogicalChildren)
				Describe(child, depth + 1, sb);
		}

		public static string ColorName(Color c)
		{
			FieldInfo named = typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static)
				.FirstOrDefault(f => f.FieldType == typeof(Color) && f.Name != "Default" && f.Name != "Accent" && ((Color)f.GetValue(null)) == c);
			return (named != null ? named.Name + " " : "") + c.ToHex();
		}

		// The labels of the page with this text, depth first.
		public Label[] FindLabels(string text)
		{
			if (CurrentPage == null)
				return new Label[0];
			return new Element[] { CurrentPage }.Concat(CurrentPage.Descendants()).OfType<Label>().Where(l => l.Text == text).ToArray();
		}

		// A tap on the first label with this text that has a tap gesture; false when there is none.
		public bool TapLabel(string text)
		{
			return AndroidHost.Invoke(() => {
				Label label = FindLabels(text).FirstOrDefault(l => l.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
				if (label == null)
					return false;
				foreach (TapGestureRecognizer tap in label.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
					tap.SendTapped(label);
				return true;
			});
		}
	}

	public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
	{
		public ElementChangedEventArgs(TElement oldElement, TElement newElement)
		{
			OldElement = oldElement;
			NewElement = newElement;
		}

		public TElement OldElement { get; private set; }
		public TElement NewElement { get; private set; }
	}

	// The native Android button of a Forms Button; the button's Tag is the renderer, as the platform sets it.
	public class ButtonRenderer : global::Android.Views.ViewGroup
	{
		public ButtonRenderer(Context context) : base(context) { }

		public ButtonRenderer() : base(Forms.Context) { }

		public global::Android.Widget.Button Control { get; private set; }
		public Button Element { get; private set; }

		public void SetElement(Button element)
		{
			Button old = Element;
			Element = element;
			OnElementChanged(new ElementChangedEventArgs<Button>(old, element));
		}

		protected virtual void OnElementChanged(ElementChangedEventArgs<Button> e)
		{
			if (e.NewElement == null)
				return;
			if (Control == null) {
				Control = new global::Android.Widget.Button(Context ?? Forms.Context);
				Control.Tag = this;
				Control.SetOnClickListener(ClickListener.Instance);
				AddView(Control);
			}
			Control.Text = e.NewElement.Text;
		}

		class ClickListener : Java.Lang.Object, global::Android.Views.View.IOnClickListener
		{
			public static readonly ClickListener Instance = new ClickListener();

			public void OnClick(global::Android.Views.View v)
			{
				ButtonRenderer renderer = v.Tag as ButtonRenderer;
				if (renderer != null && renderer.Element != null)
					((IButtonController)renderer.Element).SendClicked();
			}
		}
	}

	public static class Platform
	{
		// The renderer registered with [assembly: ExportRenderer] for the element's type (the nearest
		// base type when its own has none), else ButtonRenderer; it gets the element and its control.
		public static ButtonRenderer CreateRendererWithContext(Button element, Context context)
		{
			Type type = null;
			for (Type t = element.GetType(); type == null && t != null; t = t.BaseType)
				type = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
					.SelectMany(a => a.GetCustomAttributes<ExportRendererAttribute>())
					.Where(a => a.ElementType == t).Select(a => a.RendererType).FirstOrDefault();
			type = type ?? typeof(ButtonRenderer);
			ButtonRenderer renderer = type.GetConstructor(new[] { typeof(Context) }) != null
				? (ButtonRenderer)Activator.CreateInstance(type, context)
				: (ButtonRenderer)Activator.CreateInstance(type);
			renderer.SetElement(element);
			return renderer;
		}
	}
}
