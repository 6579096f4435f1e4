/*
 * A password re-entry screen for a server whose account is not authorized. The constructor builds
 * a scrolling form that shows the server address and username with a password field, plus a fixed
 * top bar with back and confirm buttons and a hidden progress line. Tapping confirm disables input
 * and sends the password through the server's register call. Once the server reports
 * authorization, it saves the server collection and runs the back action. Any failure, including
 * an unauthorized result, restores the button, hides the progress line and shows a message in a
 * red label at the top of the form.
 */
using System;
using GG.Android;

namespace PelraNia;

public class SNUnauthorizedScreen : SNScreen
{
    /// <summary>
    /// These four views are captured from the layout through Out so that the tap handler and the
    /// error helpers can read the password and toggle the label, the progress line and the confirm
    /// button.
    /// </summary>
    readonly TORVITRO.GGTextInputView _passwordInputView;
    readonly TORVITRO.GGTextView _errorView;
    readonly TORVITRO.GGActivityLineView _activityView;
    readonly TORVITRO.GGImageButtonView _doneButton;

    /// <summary>
    /// The server whose address and username are shown, and whose register call and authorization
    /// flag decide the outcome of each tap.
    /// </summary>
    readonly Interfaces.ISNServer Server;

    public SNUnauthorizedScreen(Interfaces.ISNServer server)
    {
        Server = server;

        var width = Size.Width;
        var height = Size.Height;
        // This is the width of each form row: the stack adds 16 units of padding on each side, so
        // a 360-wide screen gives 328-wide rows.
        var borderlessWidth = Size.Width - 32;

        // The form lives inside the scroll view, while the tab strip, top bar and progress line
        // are separate siblings, so they stay in place as the form scrolls.
        SubViews.AddRange(new TORVITRO.GGView[]
        {
            new TORVITRO.GGScrollView(width, height)
            {
                AutoresizingMask = TORVITRO.GGView.Autoresizing.WidthHeight,
                SubViews =
                {
                    new TORVITRO.GGStackView(TORVITRO.GGOrientation.Vertical, width, height)
                    {
                        Padding = new TORVITRO.GGThickness(16, 0),
                        SubViews =
                        {
                            new TORVITRO.GGView(borderlessWidth, 68), // фейковый topbar
                            new TORVITRO.GGStackView(TORVITRO.GGOrientation.Vertical, width, height)
                            {
                                SubViews =
                                {
                                    new TORVITRO.GGTextView("", borderlessWidth, 1) // ошибка
                                    {
                                        // The label starts hidden at height 1 so it takes almost
                                        // no room in the stack; ShowError grows it to 75 and
                                        // HideError shrinks it back.
                                        TextAlign = TORVITRO.GGView.ViewAlign.LEFT,
                                        TextColor = System.Drawing.Color.Red,
                                        Visible = false
                                    }.Out(out _errorView),
                                    new TORVITRO.GGTextView(server.ServerAddress, borderlessWidth, 48) // сервер
                                    {
                                        TextColor = System.Drawing.Color.Gray,
                                        TextSize = 22,
                                        TextAlign = TORVITRO.GGView.ViewAlign.LEFT,
                                        TextLineAlign = TORVITRO.GGView.ViewAlign.CENTER,
                                    },
                                    new TORVITRO.GGTextView(server.Username, borderlessWidth, 48) // имя аккаунта
                                    {
                                        TextColor = System.Drawing.Color.Gray,
                                        TextSize = 22,
                                        TextAlign = TORVITRO.GGView.ViewAlign.LEFT,
                                        TextLineAlign = TORVITRO.GGView.ViewAlign.CENTER,
                                    },
                                    new TORVITRO.GGTextInputView("", Localization.T("Password"), borderlessWidth, 48)
                                    {
                                        IsPassword = true,
                                    }.Out(out _passwordInputView),
                                    new TORVITRO.GGView(borderlessWidth, 2)
                                    {
                                        BackgroundColor = System.Drawing.Color.Gray
                                    },
                                    new TORVITRO.GGTextView(Localization.T("Password").ToUpper(), borderlessWidth, 24) // надпись под полем ввода пароля
                                    {
                                        TextColor = System.Drawing.Color.Gray,
                                        TextSize = 10,
                                        TextAlign = TORVITRO.GGView.ViewAlign.LEFT,
                                        TextLineAlign = TORVITRO.GGView.ViewAlign.BOTTOM
                                    },
                                }
                            },
                        },
                    },
                },
            },
            new TORVITRO.GGView(width, 40) // заглушка под табы
            {
                Position = new System.Drawing.PointF(0, -35),
                AutoresizingMask = TORVITRO.GGView.Autoresizing.WidthBottom,
                BackgroundColor = Constants.menu_color,
            },
            new TORVITRO.GGView(width, 56) // topbar
            {
                AutoresizingMask = TORVITRO.GGView.Autoresizing.WidthBottom,
                BackgroundColor = Constants.menu_color,
                SubViews =
                {
                    new TORVITRO.GGTextView(Localization.T("Update Password"), width - 100, 56) // название экрана
                    {
                        // 28 is half the bar's 56 height, which centers the title vertically; the
                        // two buttons use the same 28 and sit 25 units in from each edge.
                        Center = new System.Drawing.PointF(width / 2, 28),
                        AutoresizingMask = TORVITRO.GGView.Autoresizing.WidthHeight,
                        TailTruncation = true,
                        TextSize = 22,
                        TextColor = Constants.menu_title_color,
                    },

                    new TORVITRO.GGImageButtonView(Constants.ic_arrow_back_white_48dp, 48, 48, () => TORVITRO.GGUtils.TryInvoke(BackAction)) // кнопка BACK
                    {
                        Center = new System.Drawing.PointF(25, 28),
                        AutoresizingMask = TORVITRO.GGView.Autoresizing.RightBottom,
                        TintColor = Constants.main_action_color,
                    },

                    new TORVITRO.GGImageButtonView(Constants.ic_check_white_48dp, 48, 48, OnUpdatePasswordTap) // кнопка принятия пароля
                    {
                        Center = new System.Drawing.PointF(width - 25, 28),
                        AutoresizingMask = TORVITRO.GGView.Autoresizing.LeftBottom,
                        Visible = true,
                        TintColor = Constants.main_action_color,
                    }.Out(out _doneButton),
                },
            },
            new TORVITRO.GGActivityLineView(Constants.primary_color, width, 15) // полоска загрузки
            {
                Position = new System.Drawing.PointF(0, 56),
                AutoresizingMask = TORVITRO.GGView.Autoresizing.WidthBottom,
                Visible = false,
            }.Out(out _activityView),
        });
    }

    /// <summary>
    /// Because this method is async void, nothing awaits it, so the catch below is where every
    /// error from the register, load and save steps ends up.
    /// </summary>
    async void OnUpdatePasswordTap()
    {
        HideError();

        // While the request runs, the button is hidden and the field is disabled, so no second
        // attempt or edit can start.
        _doneButton.Visible = false;
        _activityView.Visible = true;
        _passwordInputView.Enabled = false;

        try
        {
            // The typed text is sent as is, even when it is empty; whether the attempt succeeded
            // is judged only by the authorization flag read next.
            await Server.RegisterAsync(_passwordInputView.Text);

            // Only an authorized result saves and leaves. Otherwise the screen stays and shows
            // the error, as for a failed request.
            if (Server.IsAutorized)
            {
                // This loads the full server collection and saves it; a failure here also lands in
                // the catch and shows as an error, even though registration succeeded.
                var servers = await SNServerCollection.GetAll();
                
                servers.Save();

                // The screen is left through the back action; on this path the confirm button
                // stays hidden and the progress line stays visible.
                TORVITRO.GGUtils.TryInvoke(BackAction);
            }
            else
                throw new Exception(Localization.T("USERNAME_AND_PASSWORD_ARE_INCORRECT"));
        }
        catch (Exception ex)
        {
            // Only the failure path brings back the confirm button and hides the progress line, so
            // the user can try again.
            _doneButton.Visible = true;
            _activityView.Visible = false;

            ShowError(ex);
        }

        // This line is reached after both success and failure, because the catch swallows the
        // exception.
        _passwordInputView.Enabled = true;
    }

    void HideError()
    {
        _errorView.Visible = false;
        // The label shrinks back to the 1-unit height it started with.
        _errorView.SetSize(_errorView.Size.Width, 1);
    }

    /// <summary>
    /// The label grows to 75 before it becomes visible and takes the new text.
    /// </summary>
    void ShowError(Exception ex)
    {
        _errorView.SetSize(_errorView.Size.Width, 75);
        _errorView.Visible = true;
        // The shown text comes from the add-server screen's helper applied to the exception; for
        // an unauthorized result, the exception thrown above carries the localized
        // incorrect-credentials text.
        _errorView.Text = SNAddServerScreen.MessageFromException(ex);
    }

    /// <summary>
    /// The system back button acts like the top bar's back arrow: it runs the back action and saves
    /// nothing.
    /// </summary>
    public override void OnBackButtonPressed()
    {
        TORVITRO.GGUtils.TryInvoke(BackAction);
    }
}
