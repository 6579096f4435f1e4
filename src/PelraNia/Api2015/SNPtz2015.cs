/*
 * Sends pan-tilt-zoom commands for one camera as POST requests under its s7/cameras path, writing
 * numbers with four decimals in the invariant culture so the separator is always a dot.
 */
using PelraNia.Interfaces;
using TORVITRO;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive;
using PelraNia.Implementations;
using System.Globalization;

namespace PelraNia.Api2015
{
	public class SNPtz2015 : ISNPtz
	{
		public SNPtz2015(ISNRestApi rest, string cameraId)
		{
			this.rest = rest;
			this.cameraId = cameraId;
		}

		public async Task CenterPoint(float x, float y)
		{
			// Both coordinates are clamped to 0..1 first; e.g. 1.3 is sent as 1.0000 and -0.2 as
			// 0.0000.
			await rest.PostRequestAsync("/s7/cameras/" + cameraId + "/ptz/center_point", new string[][] {
				new[] { "x", Math.Min(1, Math.Max(0, x)).ToString("0.0000", CultureInfo.InvariantCulture) },
				new[] { "y", Math.Min(1, Math.Max(0, y)).ToString("0.0000", CultureInfo.InvariantCulture) },
			});
		}

		public async Task Zoom(float factor)
		{
			await rest.PostRequestAsync("/s7/cameras/" + cameraId + "/ptz/zoom", new string[][] {
				new[] { "factor", factor.ToString("0.0000", CultureInfo.InvariantCulture) },
			});
		}

		public async Task ZoomRect(float x1, float y1, float x2, float y2)
		{
			// Corners are ordered so the first is top-left; e.g. (0.8, 0.2, 0.3, 0.6) goes out as
			// x1 0.3, y1 0.2, x2 0.8, y2 0.6. Values are not clamped here.
			await rest.PostRequestAsync("/s7/cameras/" + cameraId + "/ptz/zoom_rect", new string[][] {
				new[] { "x1", Math.Min(x1, x2).ToString("0.0000", CultureInfo.InvariantCulture) },
				new[] { "y1", Math.Min(y1, y2).ToString("0.0000", CultureInfo.InvariantCulture) },
				new[] { "x2", Math.Max(x1, x2).ToString("0.0000", CultureInfo.InvariantCulture) },
				new[] { "y2", Math.Max(y1, y2).ToString("0.0000", CultureInfo.InvariantCulture) },
			});
		}

		public async Task GoHome()
		{
			await rest.PostRequestAsync("/s7/cameras/" + cameraId + "/ptz/go_home_pos", new string[][] {});
		}

		private readonly ISNRestApi rest;
		private readonly string cameraId;
	}
}
