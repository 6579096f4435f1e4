/*
 * Holds the app's shared layout sizes, text sizes, colours, image file names and an event start
 * offset as static members that screens read directly. The members share no state and need no
 * calls in any order. The const members are copied into callers when those compile, so callers in
 * other assemblies must be rebuilt to see a changed value. The static readonly members are read at
 * run time. The colour fields are initialised in declaration order, which matters wherever one
 * colour is defined from another.
 */
using System;
using System.Drawing;

namespace PelraNia
{
    /// <summary>
    /// Static class, so it cannot be instantiated and every member is reached as Constants.name.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// A negative offset in seconds, so adding it to an event time gives a moment five seconds
        /// earlier; an event at t = 100 s becomes 95 s.
        /// </summary>
        public const double event_add_start_sec = -5;
        /// <summary>
        /// Height of the top menu bar; SNPostFactumSettingsScreen places its activity line, image
        /// and tool grid below it and shortens the image and grid by this amount.
        /// </summary>
        public const float menu_height = 56;
        public const float footer_height = 50;
        /// <summary>
        /// Size of square image buttons; the settings screen centres its tool buttons 50 apart, so
        /// with this size neighbouring buttons leave a gap of 2 between them.
        /// </summary>
        public const float button_size = 48;
        public const float button_icon_size = 32;
        public const float progress_height = 12;

        /// <summary>
        /// Holds the same five-second negative offset as event_add_start_sec, but as a TimeSpan;
        /// the two values are separate, so editing one leaves the other unchanged.
        /// </summary>
        public static readonly TimeSpan event_start_timespan = TimeSpan.FromSeconds(-5);

        /// <summary>
        /// Dark text is set larger (15) than light text (13).
        /// </summary>
        public static readonly float ui_dark_text_size = 15;
        public static readonly float ui_light_text_size = 13;
        /// <summary>
        /// Color.FromArgb takes alpha first, then red, green and blue; an alpha of 0xff makes each
        /// of these colours fully opaque.
        /// </summary>
        public static readonly Color ui_light_text_color = Color.FromArgb(0xff, 0x99, 0x99, 0x99);
        public static readonly Color ui_dark_text_color = Color.FromArgb(0xff, 0x33, 0x33, 0x33);
        public static readonly Color ui_hint_text_color = Color.FromArgb(0xff, 0xbb, 0xbb, 0xbb);
        public static readonly Color ui_background_color = Color.FromArgb(0xff, 0xf9, 0xf9, 0xf9);
        public static readonly Color ui_line_color = Color.FromArgb(0xff, 0xe5, 0xe5, 0xe5);
        public static readonly Color blue_gray_500 = Color.FromArgb(0xff, 0x60, 0x7d, 0x8b);
        public static readonly Color teal_500 = Color.FromArgb(0xff, 0x00, 0x96, 0x88);
        public static readonly Color obbevio_color = Color.FromArgb(0xff, 0x25, 0x38, 0x3d);
        public static readonly Color main_action_color = Color.White;
        /// <summary>
        /// FromArgb(127, White) keeps white's RGB and sets alpha to 127 of 255, so inactive actions
        /// draw at about half opacity over whatever lies behind them.
        /// </summary>
        public static readonly Color main_action_color_inactive = Color.FromArgb(127, Color.White);
        public static readonly Color main_action_color_light = Color.WhiteSmoke;
        /// <summary>
        /// Menu and primary colours alias the brand colour, so changing obbevio_color recolours
        /// the menu and primary elements together.
        /// </summary>
        public static readonly Color menu_color = obbevio_color;
        /// <summary>
        /// Static initialisers run top to bottom, so menu_color and main_action_color must stay
        /// declared above these lines; moved below, primary_color and primary_text_color would copy
        /// the default empty Color instead.
        /// </summary>
        public static readonly Color primary_color = menu_color;
        public static readonly Color primary_text_color = main_action_color;
        /// <summary>
        /// Alpha 0x4f (79 of 255, about 31 percent) over black gives a translucent dark layer
        /// rather than a solid colour.
        /// </summary>
        public static readonly Color menu_color_transparent = Color.FromArgb(0x4f, 0x00, 0x00, 0x00);
        public static readonly Color menu_title_color = Color.White;
        public static readonly Color error_text_color = Color.FromArgb(0xff, 0xe5, 0x31, 0x30);
        /// <summary>
        /// Alpha 0 makes this colour fully transparent, so anything painted with it does not show.
        /// </summary>
        public static readonly Color shadow_color = Color.FromArgb(0, 0, 0, 0);

        /// <summary>
        /// Each field name equals its string minus the .png extension, so the field for a given
        /// image file can be found by its file name.
        /// </summary>
        public static readonly string ic_add_white_48dp = "ic_add_white_48dp.png";
        public static readonly string ic_lock_open_white_48dp = "ic_lock_open_white_48dp.png";
        public static readonly string ic_lock_white_48dp = "ic_lock_white_48dp.png";
        public static readonly string red_ic_delete_white_48dp = "red_ic_delete_white_48dp.png";
        public static readonly string ic_play_arrow_white_48dp = "ic_play_arrow_white_48dp.png";
        public static readonly string ic_search_white_48dp = "ic_search_white_48dp.png";
        public static readonly string ic_crop_free_white_48dp = "ic_crop_free_white_48dp.png";
        public static readonly string ic_check_white_48dp = "ic_check_white_48dp.png";
        public static readonly string ic_space_bar_white_48dp = "ic_space_bar_white_48dp.png";
        public static readonly string ic_lens_white_48dp = "ic_lens_white_48dp.png";
        public static readonly string ic_lens_white_18pt_2x = "ic_lens_white_18pt_2x.png";
        public static readonly string ic_share_white_48dp = "ic_share_white_48dp.png";
        public static readonly string ic_link_white_48pt_2x = "ic_link_white_48pt_2x.png";
        public static readonly string ic_save_white_48dp = "ic_save_white_48dp.png";
        public static readonly string ic_camera_alt_white_48dp = "ic_camera_alt_white_48dp.png";
        public static readonly string ic_arrow_back_white_48dp = "ic_arrow_back_white_48dp.png";
        public static readonly string ic_settings_white_48dp = "ic_settings_white_48dp.png";
        public static readonly string ic_close_white_48dp = "ic_close_white_48dp.png";
        public static readonly string ic_check_box_outline_blank_white_48dp = "ic_check_box_outline_blank_white_48dp.png";
        public static readonly string ic_check_box_white_48dp = "ic_check_box_white_48dp.png";
        public static readonly string ic_radio_button_on_white_48dp = "ic_radio_button_on_white_48dp.png";
        public static readonly string ic_radio_button_off_white_48dp = "ic_radio_button_off_white_48dp.png";
        public static readonly string ic_expand_less_white_48dp = "ic_expand_less_white_48dp.png";
        public static readonly string ic_expand_more_white_48dp = "ic_expand_more_white_48dp.png";
        public static readonly string ic_notifications_on_white_48dp = "ic_notifications_on_white_48dp.png";
        public static readonly string ic_notifications_off_white_48dp = "ic_notifications_off_white_48dp.png";
        public static readonly string ic_warning_white_48dp = "ic_warning_white_48dp.png";
        public static readonly string ic_more_vert_white_48dp = "ic_more_vert_white_48dp.png";
        public static readonly string ic_delete_white_48dp = "ic_delete_white_48dp.png";
        public static readonly string ic_chevron_left_white_48dp = "ic_chevron_left_white_48dp.png";
        public static readonly string ic_chevron_right_white_48dp = "ic_chevron_right_white_48dp.png";
        /// <summary>
        /// tool_rectangle, tool_line and ic_work_white_48pt_2x are the three drawing-tool button
        /// images on the post-factum settings screen.
        /// </summary>
        public static readonly string tool_rectangle = "tool_rectangle.png";
        public static readonly string tool_line = "tool_line.png";
        public static readonly string shadow_bottom = "shadow_bottom.png";
        public static readonly string obbevio_logo = "obbevio_logo.png";
        public static readonly string obbevio_icon_128 = "obbevio_icon_128.png";
        public static readonly string obbevio_icon_64 = "obbevio_icon_64.png";
        public static readonly string ic_menu_white_48dp = "ic_menu_white_48dp.png";
        public static readonly string ic_home_white_48dp = "ic_home_white_48dp.png";
        public static readonly string icon_ptz_not_available = "icon_ptz_not_available.png";
        public static readonly string icon_ptz_off = "icon_ptz_off.png";
        public static readonly string icon_ptz_on = "icon_ptz_on.png";
        public static readonly string ic_filter_list_white_48dp = "ic_filter_list_white_48dp.png";
        public static readonly string ic_videocam_white_48dp = "ic_videocam_white_48dp.png";
        public static readonly string ic_pause_white_48dp = "ic_pause_white_48dp.png";
        public static readonly string ic_map_white_48dp = "ic_map_white_48dp.png";
        public static readonly string ic_power_settings_new_white_48pt_2x = "ic_power_settings_new_white_48pt_2x.png";
        public static readonly string ic_volume_off_white_48dp = "ic_volume_off_white_48dp.png";
        public static readonly string ic_phone_white_48dp = "ic_phone_white_48dp.png";
        public static readonly string ic_work_white_48pt_2x = "ic_work_white_48pt_2x.png";
        public static readonly string ic_clear_white_48pt_2x = "ic_clear_white_48pt_2x.png";
        public static readonly string ic_mail_outline_white_48pt_2x = "ic_mail_outline_white_48pt_2x.png";
        public static readonly string ic_arrow_drop_down_white_48pt_2x = "ic_arrow_drop_down_white_48pt_2x.png";
        public static readonly string ic_arrow_drop_up_white_48pt_2x = "ic_arrow_drop_up_white_48pt_2x.png";
        public static readonly string ic_file_download_white_48pt_2x = "ic_file_download_white_48pt_2x.png";
        public static readonly string ic_public_white_48pt_2x = "ic_public_white_48pt_2x.png";
        public static readonly string ic_gps_fixed_white_48pt_2x = "ic_gps_fixed_white_48pt_2x.png";
        public static readonly string ic_zoom_out_map_white_48pt_2x = "ic_zoom_out_map_white_48pt_2x.png";
        public static readonly string ic_list_white_48pt_2x = "ic_list_white_48pt_2x.png";
        public static readonly string ic_view_list_white_48pt_2x = "ic_view_list_white_48pt_2x.png";
        public static readonly string ic_fullscreen_white_48pt_2x = "ic_fullscreen_white_48pt_2x.png";
        public static readonly string ic_ak_sign_in_white = "ic_ak_sign_in_white.png";
        public static readonly string ic_ak_sign_out_white = "ic_ak_sign_out_white.png";
        public static readonly string ic_do_not_disturb_on_white_48pt_2x = "ic_do_not_disturb_on_white_48pt_2x.png";
        public static readonly string ic_do_not_disturb_off_white_48pt_2x = "ic_do_not_disturb_off_white_48pt_2x.png";
    }
}
