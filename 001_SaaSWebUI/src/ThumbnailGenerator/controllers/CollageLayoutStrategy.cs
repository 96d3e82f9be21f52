/*
 * Base type for collage layouts: each subclass turns the list of decoded images into one composed
 * Image, which CollageGenerator saves and then disposes.
 */
using ServiceManager.CommonIntegration;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using DataLayer;
using System.Web;
using HEAT.Base;
using SaaS.WebUI.ThumbnailGenerator;

namespace SaaS.WebUI.ThumbnailGenerator.controllers
{
    public abstract class CollageLayoutStrategy
    {

        public abstract Image CreateCollage(List<Image> Images);

    }
}
