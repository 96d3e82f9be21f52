using System;
using System.Xml.Serialization;

namespace SaaS.WebUI.Dashboard.Definition
{
    [Serializable]
    public class ItemView
    {
        [XmlAttribute()]
        public string Type;

        [XmlAttribute()]
        public string Title;

        [XmlElement("DataTip")]
        public DataTipClass DataTip = new DataTipClass();

        [Serializable]
        public class DataTipClass
        {
            [XmlAttribute()]
            public string Format = "";
        }

        [XmlElement("Label")]
        public LabelClass Label = new LabelClass { Format = "%(Value)s", Position = "inside" };

        [Serializable]
        public class LabelClass
        {
            [XmlAttribute()]
            public string Format = "";
            [XmlAttribute()]
            public string Position = "inside"; // can be either inside or outside
        }

        [XmlElement("Renderer")]
        public RendererClass Renderer = new RendererClass { Id = "RollOver" };

        [Serializable]
        public class RendererClass
        {
            /// <summary>
            /// define the way to render it. can be following values:
            /// 1*. RollOver : the chart will have a slice opened slightly when the user mouse go over the chart slice and get back when the user move out of the slice
            /// 2*. Down     : the chart will have a slice opened slightly when the user click on the chart slice.
            /// 3*. FullFeatured : support both RollOver and Down effect.
            /// 4*. AnimatedL : like RollOver, but more twinkle effect. not necessary from business intelligence perspective; just twinkle :)
            /// </summary>
            [XmlAttribute()]
            public string Id;

            [XmlAttribute()]
            public string color;

            [XmlAttribute()]
            public string overColor;

            [XmlAttribute()]
            public string downColor;
        }

        [XmlElement("HAxis")]
        public HAxisClass HAxis = new HAxisClass();

        [Serializable]
        public class HAxisClass
        {
            [XmlAttribute()]
            public string Type;

            [XmlAttribute()]
            public string Series;

            /// <summary>
            /// Label is the category of the bar or slice
            /// In chart1.xml it'll be 'Priority'
            /// But in char2.xml it'll be 'OwnedByTeam'
            /// </summary>
            [XmlAttribute()]
            public string LabelField;
        }

        [XmlElement("VAxis")]
        public VAxisClass VAxis = new VAxisClass();

        [Serializable]
        public class VAxisClass
        {
            [XmlAttribute()]
            public string Type;

            /// <summary>
            /// Minimum far to the Bottom (is the value != greater than 0)
            /// </summary>
            [XmlAttribute()]
            public int Minimum;
        }

        [XmlElement("Legend")]
        public LegendClass Legend = new LegendClass { Show = false };

        [Serializable]
        public class LegendClass
        {
            [XmlAttribute()]
            public bool Show;
        }
    }
}
