/*
 * Hooks native Android clicks on MyButton into the Forms button. The renderer gives each native
 * control one shared listener, and the listener finds the renderer through the view's Tag. It then
 * runs the button's Command and Clicked handlers and copies the Forms text back onto the native
 * control.
 */
using Xamarin.Forms.Platform.Android;
using Button = Xamarin.Forms.Button;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;

[assembly: Xamarin.Forms.ExportRenderer(typeof(NativeUI.MyButton), typeof(NativeUI.MyButtonRenderer))]
namespace NativeUI
{
	public class MyButton : Button
	{
		/// <summary>
		/// SendClicked raises this event, which MyButton declares itself.
		/// </summary>
		public event EventHandler Clicked;

		public void SendClicked()
		{
			// Command runs first, with CommandParameter, and then Clicked subscribers run.
			if (Command != null)
				Command.Execute (CommandParameter);

			if (Clicked != null)
				Clicked (this, EventArgs.Empty);
		}
	}

	public class MyButtonRenderer : ButtonRenderer
	{
		protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
		{
			base.OnElementChanged (e);

            if (Control != null)
            {
                Control.SetOnClickListener (ButtonClickListener.Instance.Value);
            }
        }

		void ForceUpdateText()
		{
			Control.Text = Element.Text;
		}

		void HandleClick(object sender, EventArgs e)
		{
			this.ForceUpdateText ();
		}

		public override void ChildDrawableStateChanged(Android.Views.View child)
		{

		}

		class ButtonClickListener : Java.Lang.Object, View.IOnClickListener
		{
			/// <summary>
			/// Lazy builds one listener on first use, and every renderer's control gets that same
			/// instance.
			/// </summary>
			public static readonly Lazy<ButtonClickListener> Instance = new Lazy<ButtonClickListener> (() => new ButtonClickListener ());

			public void OnClick(View v)
			{
                System.Console.WriteLine("baa");
				// The listener acts only when the clicked view's Tag holds a MyButtonRenderer.
				var renderer = (v.Tag as MyButtonRenderer);

				if (renderer != null)
				{
					// This cast throws if the renderer's Element is not a MyButton.
					var button = (MyButton)renderer.Element;
					button.SendClicked ();

					renderer.ForceUpdateText ();
				}
			}
		}
	}
}
