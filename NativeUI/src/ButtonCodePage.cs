using System;
using Xamarin.Forms;
using System.Collections.Generic;

namespace NativeUI
{
    public class ButtonCodePage : ContentPage
    {
		public Label tagReads;
		public Label label;
		public StackLayout layout;
		/// <summary>
		/// Holds the most recently constructed page. The static helpers in NativeUIWrapper reach
		/// the page through it.
		/// </summary>
		public static ButtonCodePage Instance;
		/// <summary>
		/// Read only when a page is constructed, so set it before creating the page. True builds
		/// the numpad; false builds the tag-read list. NativeUIWrapper also checks it.
		/// </summary>
		public static bool showNumpad = true;
		public string inputStr = string.Empty;

			public ButtonCodePage()
				{
					Instance = this;

					//create stacklayout


					layout = new StackLayout ();

					//set the background color when the numpad is hidden


					if(!showNumpad){
						// Blue marks tag-read mode until changeBackgroundColor replaces it.
						layout.BackgroundColor = Color.Blue;
					}
					Grid numpadGrid = new Grid {
						RowSpacing = 10,
						Padding = 20
					};

					if (showNumpad) {
						this.label = new Label {
							YAlign = TextAlignment.Center,
							TextColor = Color.White,
							Font = Font.SystemFontOfSize (NamedSize.Large),
							HorizontalOptions = LayoutOptions.CenterAndExpand,
							HeightRequest = 30
						};
						numpadGrid.Children.Add (label, 0, 0);
					}

					if (!showNumpad) {
						this.tagReads = new Label () {
							YAlign = TextAlignment.Center,
							TextColor = Color.White,
							Font = Font.SystemFontOfSize (NamedSize.Large),
							HorizontalOptions = LayoutOptions.CenterAndExpand,
						};

						layout.Children.Add (tagReads);
					}


					if (showNumpad) {
						// Row 0 holds the entry label, so the keys start at row 1.
						int col = 0, row = 1;

						// Indexes 0 to 9 are digit keys; index 10 becomes the backspace key.
						for (int i = 0; i <= 10; i++) {

							string label = i + "";

							//converter 10 -> backspace
							if (i == 10) {
								label = "<-";
							}

							//For each numpad button
							var numButton = new Label {
								Text = string.Format (label),
								YAlign = TextAlignment.Center,
								XAlign = TextAlignment.Center,
								TextColor = Color.Black,
								Font = Font.SystemFontOfSize (NamedSize.Large),
								HorizontalOptions = LayoutOptions.CenterAndExpand,

								//set the color
								BackgroundColor = Color.Gray,
								WidthRequest = 200,
								HeightRequest = 40,

							};

							var tapGestureRecognizer = new TapGestureRecognizer ();

							tapGestureRecognizer.Tapped += (s, e) => {
								Label sender = (Label)s;
								//if user does not click on backspace button
								if (sender.Text != "<-") {
									this.inputStr += sender.Text;
									this.label.Text = inputStr;

								}
								//otherwise
								else {
									//If Input String is > 0 reduce its length
									if (inputStr.Length > 0) {
										// Drops the last character. On an empty string, nothing
										// changes.
										if (inputStr.Length == 1) {
											this.inputStr = string.Empty;
										}
										else {
											this.inputStr = this.inputStr.Remove (inputStr.Length - 1, 1);
										}
									}
									this.label.Text = inputStr;
								}
							};

							//add a tapGestureRecognizer to the numButton
							numButton.GestureRecognizers.Add (tapGestureRecognizer);
							numpadGrid.Children.Add (numButton, col, row);

							//increment column and row like press button
							if (col != 1) {
								col++;
							}else {
								col = 0;
								row++;
							}

						}
					}
						
					//add layout components
					//layout Object

					layout.Children.Add (numpadGrid);

					//Content of this page is layout
					this.Content = layout;
				}

			public ButtonCodePage init () {
				return ButtonCodePage.Instance;
			}
    }
}
