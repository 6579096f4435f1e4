/*
 * Collects a server address, login and password, checks them, registers a new server through
 * SNServerCollection and then navigates back. The done button and AutoLogin both run OnClickAdd.
 * OnClickAdd validates the input and rejects a server and user pair that is already stored. While
 * CreateServer2 runs it swaps the done button for a progress line, and it restores the button on
 * failure. OnEnter fills empty fields from the remote config, and MessageFromException maps
 * request failures to localized text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using TORVITRO;
using PelraNia.Implementations;
using PelraNia.Interfaces;

namespace PelraNia
{
	/// <summary>
	/// Screen with a fixed 56-tall header holding back and confirm buttons over a scrolling form;
	/// the form's error row stays collapsed until an error is shown.
	/// </summary>
	class SNAddServerScreen : SNScreen
	{
		/// <summary>
		/// Hidden and only 1 tall until ShowError grows it; OnClickAdd collapses it again before
		/// sending the request.
		/// </summary>
		readonly GGTextView _errorView;
		readonly GGTextInputView _serverInputView;
		readonly GGTextInputView _usernameInputView;
		readonly GGTextInputView _passwordInputView;
		readonly GGActivityLineView _activityView;
		readonly GGImageButtonView _doneButton;

		public SNAddServerScreen()
		{
			var width = this.Size.Width;
			var height = this.Size.Height;
			// Rows are inset 16 on each side: the scroll view sits at x 16 and is 32 narrower than
			// the screen.
			var rowWidth = this.Size.Width - 32;

			SubViews.AddRange(new GGView[] {
				new GGScrollView(rowWidth, height) {
					Position = new PointF(16, 0),
					AutoresizingMask = Autoresizing.WidthHeight,
					SubViews =
					{
						new GGStackView(GGOrientation.Vertical, rowWidth, height) {
							SubViews =
							{
								// offset for header
								new GGView(rowWidth, 68),
								new GGStackView(GGOrientation.Vertical, width, height) {
									SubViews =
									{
										(_errorView = new GGTextView("", rowWidth, 1) {
											TextAlign = TORVITRO.TextAlign.Left,
											TextColor = Color.Red,
											Visible = false
										}),
										(_serverInputView = new GGTextInputView("", Localization.T("Server"), rowWidth, 48)),
										new GGView(rowWidth, 2) {BackgroundColor = Color.Gray},
										new GGTextView(Localization.T("Server").ToUpper(), rowWidth, 24) {
											TextColor = Color.Gray, TextSize = 10, TextAlign = TORVITRO.TextAlign.Left, TextLineAlign = TORVITRO.TextLineAlign.Top
										},
										(_usernameInputView = new GGTextInputView("", Localization.T("Email or phone number"), rowWidth, 48) {
											IsEMail = true
										}),
										new GGView(rowWidth, 2) {BackgroundColor = Color.Gray},
										new GGTextView(Localization.T("Email or phone number").ToUpper(), rowWidth, 24) {
											TextColor = Color.Gray, TextSize = 10, TextAlign = TORVITRO.TextAlign.Left, TextLineAlign = TORVITRO.TextLineAlign.Top
										},
										(_passwordInputView = new GGTextInputView("", Localization.T("Password"), rowWidth, 48) {
											IsPassword = true
										}),
										new GGView(rowWidth, 2) {BackgroundColor = Color.Gray},
										new GGTextView(Localization.T("Password").ToUpper(), rowWidth, 24) {
											TextColor = Color.Gray, TextSize = 10, TextAlign = TORVITRO.TextAlign.Left, TextLineAlign = TORVITRO.TextLineAlign.Top
										},
									}
								}
							}
						}
					}
				},
				new GGView(width, 40) {
					Position = new PointF(0, -35),
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Constants.menu_color
				},
				new GGView(width, 56) {
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Constants.menu_color,
					SubViews =
					{
						new GGTextView(Localization.T("SIGN_IN"), width - 100, 56) {
							Center = new PointF(width/2, 28),
							AutoresizingMask = Autoresizing.WidthHeight,
							TailTruncation = true,
							TextSize = 22,
							TextColor = Constants.menu_title_color
						},
						new GGImageButtonView(Constants.ic_arrow_back_white_48dp, 48, 48, ()=>BackAction.TryInvoke()) {
							Center = new PointF(25, 28),
							AutoresizingMask = Autoresizing.RightBottom,
							TintColor = Constants.main_action_color
						},
						(_doneButton = new GGImageButtonView(Constants.ic_check_white_48dp, 48, 48, OnClickAdd) {
							Center = new PointF(width-25, 28),
							AutoresizingMask = Autoresizing.LeftBottom,
							Visible = true,
							TintColor = Constants.main_action_color
						}),
					}
				},
				(_activityView = new GGActivityLineView(Constants.primary_color, width, 15) {
					Position = new PointF(0, 56),
					AutoresizingMask = Autoresizing.WidthBottom,
					Visible = false
				})
			});
		}

		/// <summary>
		/// Fills all three fields and then submits them as the done button does; the 100 ms delay
		/// runs the submit asynchronously after this call returns. Non-empty values set here also
		/// keep OnEnter from replacing the fields with the remote config, because it fills them
		/// only when all three are empty.
		/// </summary>
		public void AutoLogin(string server, string username, string password)
		{
			this._serverInputView.Text = server;
			this._usernameInputView.Text = username;
			this._passwordInputView.Text = password;

			GGUtils.AsyncVoid(async () =>
			{
				await Task.Delay(100);
				this.OnClickAdd();
			});
		}

		/// <summary>
		/// Grows the error row from 1 to 75 tall so the message has room, then shows it; the row
		/// keeps its width.
		/// </summary>
		void ShowError(string text)
		{
			this._errorView.SetSize(this._errorView.Size.Width, 75);
			this._errorView.Visible = true;
			this._errorView.Text = text;
		}

		/// <summary>
		/// The inputs are disabled at the start and re-enabled in finally, so they come back on
		/// every exit path, including the early validation returns. Text is trimmed before the
		/// checks, so a field holding only spaces counts as empty.
		/// </summary>
		async void OnClickAdd()
		{
			try
			{
				string serverText = this._serverInputView.Text.Trim();
				string usernameText = this._usernameInputView.Text.Trim();
				string passwordText = this._passwordInputView.Text.Trim();

				this._serverInputView.Enabled = false;
				this._usernameInputView.Enabled = false;
				this._passwordInputView.Enabled = false;

				if (string.IsNullOrWhiteSpace(serverText))
				{
					ShowError(Localization.T("Enter server"));
					return;
				}

				if (string.IsNullOrWhiteSpace(usernameText))
				{
					ShowError(Localization.T("Enter username"));
					return;
				}

				if (string.IsNullOrWhiteSpace(passwordText))
				{
					ShowError(Localization.T("Enter password"));
					return;
				}

				var all = await SNServerCollection.GetAll();
				// An entry matches when its stored address equals the typed server run through
				// SNRestApi.CompleteUrl and the usernames also match, both compared
				// case-insensitively via ToLower. A server typed differently that completes to the
				// same URL is therefore still reported as already added.
				if (all.FirstOrDefault(it => it.ServerAddress.ToLower() == new SNRestApi().CompleteUrl(serverText).ToLower() && it.Username.ToLower() == usernameText.ToLower()) != null)
				{
					ShowError(Localization.T("Server already added"));
					return;
				}

				// The spinner replaces the done button only after validation passes; on exception
				// or a null result from CreateServer2 the button comes back.
				this._errorView.Visible = false;
				this._errorView.SetSize(this._errorView.Size.Width, 1);
				this._doneButton.Visible = false;
				this._activityView.Visible = true;

				// A null result is shown as rejected credentials; an exception goes to the catch
				// below and shows a generic server error instead.
				var newServer = await SNServerCollection.CreateServer2(serverText, usernameText, passwordText);
				if (newServer != null)
				{
					SNServerScreen.LastServerId = newServer.ServerId;
					BackAction.TryInvoke();
				}
				else
				{
					this._doneButton.Visible = true;
					this._activityView.Visible = false;
					ShowError(Localization.T("USERNAME_AND_PASSWORD_ARE_INCORRECT"));
				}
			}
			catch (Exception ex)
			{
				// Restores the done button and hides the progress line, since the exception may
				// come after they were swapped.
				GGDebug.LogException(ex);
				this._doneButton.Visible = true;
				this._activityView.Visible = false;
				ShowError(Localization.T("Server error occuried!"));
			}
			finally
			{
				this._serverInputView.Enabled = true;
				this._usernameInputView.Enabled = true;
				this._passwordInputView.Enabled = true;
			}
		}

		/// <summary>
		/// Turns an exception into a localized message, looking up exception types with
		/// FindException. A format error returns at once; after that, later checks overwrite
		/// earlier results, so an SNRequestException status wins over a WebException one. Example:
		/// a WebException whose HttpWebResponse has status 503 yields "Server not available (503)",
		/// while 400 or 403 yields the wrong-credentials text.
		/// </summary>
		public static string MessageFromException(Exception exception)
		{
			var formatEx = exception.FindException<UriFormatException>() ?? exception.FindException<FormatException>() as Exception;
			if (formatEx != null)
			{
				return Localization.T("Wrong format of the server address");
			}

			// Default text, replaced by the exception's own message when that message is
			// non-empty.
			string errorMessage = Localization.T("Unknown error");
			if (exception != null)
			{
				if (!string.IsNullOrEmpty(exception.Message))
					errorMessage = exception.Message;
			}

			var webException = exception.FindException<System.Net.WebException>();
			if (webException != null)
			{
				var response = webException.Response as System.Net.HttpWebResponse;
				if (response != null)
				{
					switch (response.StatusCode)
					{
						case System.Net.HttpStatusCode.BadRequest: errorMessage = Localization.T("USERNAME_AND_PASSWORD_ARE_INCORRECT"); break;
						case System.Net.HttpStatusCode.Forbidden: errorMessage = Localization.T("USERNAME_AND_PASSWORD_ARE_INCORRECT"); break;
						default: errorMessage = Localization.T("Server not available") + " (" + (int)response.StatusCode + ")"; break;
					}
				}
				else if (webException.Message.Contains("NameResolutionFailure")) {
					errorMessage = Localization.T("SERVER_NOT_FOUND");
				}
			}

			var requestException = exception.FindException<SNRequestException>();
			if (requestException != null)
			{
				switch (requestException.StatusCode)
				{
					case System.Net.HttpStatusCode.BadRequest: errorMessage = Localization.T("USERNAME_AND_PASSWORD_ARE_INCORRECT"); break;
					case System.Net.HttpStatusCode.Forbidden: errorMessage = Localization.T("USERNAME_AND_PASSWORD_ARE_INCORRECT"); break;
					default: errorMessage = Localization.T("Server not available") + " (" + (int)requestException.StatusCode + ")"; break;
				}
			}
			return errorMessage;
		}

		/// <summary>
		/// Prefills the form from the remote config only when all three fields are empty, so text
		/// typed earlier or set by AutoLogin is not replaced. A failed config fetch is logged and
		/// leaves the form as it is.
		/// </summary>
		public override async void OnEnter()
		{
			base.OnEnter();

			try
			{
				SNRemoteConfig config = await SNRemoteConfig.GetConfigAsync();
				if (string.IsNullOrEmpty(this._serverInputView.Text) &&
					string.IsNullOrEmpty(this._usernameInputView.Text) &&
					string.IsNullOrEmpty(this._passwordInputView.Text)) {
					this._serverInputView.Text = config.ServerAddr;
					this._usernameInputView.Text = config.Username;
					this._passwordInputView.Text = config.Password;
				}
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}
	}
}
