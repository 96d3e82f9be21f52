/*
 * Chooses the thumbnail strategy class for a request's type. The three toolbar types share one
 * strategy. Any other type throws ApplicationException. Strategy constructors run Initialize, so
 * this needs a live HttpContext.
 */
using System;

namespace SaaS.WebUI.ThumbnailGenerator
{
	public static class ThumbStrategyFactory
		{
		public static ThumbStrategy GetThumbStrategy(ThumbGeneratorRequest thumbRequest)
			{
			switch (thumbRequest.type)
				{
				case ThumbGeneratorRequestType.Form:
					return new FormThumbGenerator(thumbRequest);
				case ThumbGeneratorRequestType.Grid:
					return new GridThumbGenerator(thumbRequest);
				case ThumbGeneratorRequestType.LayoutFormView:
					return new LayoutFormViewThumbGenerator(thumbRequest);
				case ThumbGeneratorRequestType.LayoutListView:
					return new LayoutListViewThumbGenerator(thumbRequest);
				case ThumbGeneratorRequestType.MobileForm:
					return new MobileFormThumbGenerator(thumbRequest);
				case ThumbGeneratorRequestType.MobileList:
					return new MobileListThumbGenerator(thumbRequest);
				case ThumbGeneratorRequestType.LayoutFormViewToolbar:
				case ThumbGeneratorRequestType.LayoutFormViewChildToolbar:
				case ThumbGeneratorRequestType.LayoutListViewToolbar:
					return new LayoutToolbarThumbGenerator(thumbRequest);
				default:
					throw new ApplicationException("Not supported thumbnail type");
				}
			}
		}
}
