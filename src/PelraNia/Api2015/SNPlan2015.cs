/*
 * Holds a plan's id, name and items, and downloads its image once, keeping the bytes in the shared
 * cache under the image path prefixed with Plan_.
 */
using PelraNia.Implementations;
using PelraNia.Interfaces;
using System;
using System.Threading.Tasks;

namespace PelraNia.Api2015
{
	class SNPlan2015 : ISNPlan
	{
		public SNPlan2015(ISNRestApi rest, string id, string name, string image, SNPlanItem[] items)
		{
			this.rest = rest;
			Id = id;
			Name = name;
			Image = image;
			Items = items;
		}

		public string Id { get; private set; }
		public string Name { get; private set; }
		private string Image { get; set; }
		public SNPlanItem[] Items { get; private set; }


		public async Task<byte[]> DownloadImageAsync()
		{
			byte[] data = DefaultServices.Instance.GetFromCache("Plan_" + Image);
			if (data == null)
			{
				// With no image path, nothing is requested and null is returned.
				if(!string.IsNullOrEmpty(Image))
				{
					data = await rest.DownloadAsync(Image);
					DefaultServices.Instance.PutToCache("Plan_" + Image, data);
				}
			}
			return data;
		}

		private readonly ISNRestApi rest;
	}
}
