// Stand-in for the Office add-in runtime of the MS Project host (not the Office tools): the factory
// and ribbon types an add-in's Globals and ribbon class use. A ribbon is a plain tree of tabs,
// groups and buttons; the host program lists the buttons and raises their Click.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Microsoft.Office.Tools
{
    public interface Factory
    {
        Ribbon.RibbonFactory GetRibbonFactory();
    }

    /// <summary>The host program's factory (host side: the host hands it to the add-in's Globals).</summary>
    public sealed class HostFactory : Factory
    {
        private readonly Ribbon.RibbonFactory _ribbonFactory = new Ribbon.HostRibbonFactory();

        public Ribbon.RibbonFactory GetRibbonFactory() => _ribbonFactory;
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);

    public interface RibbonFactory
    {
        RibbonTab CreateRibbonTab();
        RibbonGroup CreateRibbonGroup();
        RibbonButton CreateRibbonButton();
    }

    /// <summary>Host side: makes the plain ribbon controls.</summary>
    public sealed class HostRibbonFactory : RibbonFactory
    {
        public RibbonTab CreateRibbonTab() => new RibbonTab();
        public RibbonGroup CreateRibbonGroup() => new RibbonGroup();
        public RibbonButton CreateRibbonButton() => new RibbonButton();
    }

    public class RibbonControlEventArgs : EventArgs
    {
    }

    public abstract class RibbonComponent : Component
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public class RibbonButton : RibbonComponent
    {
        public event RibbonControlEventHandler Click;

        /// <summary>Host side: what a click on the button does.</summary>
        public void PerformClick()
        {
            Click?.Invoke(this, new RibbonControlEventArgs());
        }
    }

    public class RibbonGroup : RibbonComponent
    {
        public IList<RibbonButton> Items { get; } = new List<RibbonButton>();
    }

    public class RibbonTab : RibbonComponent
    {
        public IList<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
        public string ControlId { get; set; }
    }

    /// <summary>An add-in's ribbon: its tabs, made through the factory the host hands in.</summary>
    public abstract class RibbonBase : Component
    {
        protected RibbonBase(RibbonFactory factory)
        {
            Factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public RibbonFactory Factory { get; }

        public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();
    }

    /// <summary>The add-in's collection of ribbons (Globals.Ribbons).</summary>
    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory)
        {
            Factory = factory;
        }

        protected RibbonFactory Factory { get; }
    }
}
