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

    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public interface RibbonFactory
    {
        RibbonTab CreateRibbonTab();
        RibbonGroup CreateRibbonGroup();
        RibbonButton CreateRibbonButton();
        RibbonSeparator CreateRibbonSeparator();
    }

    /// <summary>Host side: makes the plain ribbon controls.</summary>
    public sealed class HostRibbonFactory : RibbonFactory
    {
        public RibbonTab CreateRibbonTab() => new RibbonTab();
        public RibbonGroup CreateRibbonGroup() => new RibbonGroup();
        public RibbonButton CreateRibbonButton() => new RibbonButton();
        public RibbonSeparator CreateRibbonSeparator() => new RibbonSeparator();
    }

    public class RibbonControlEventArgs : EventArgs
    {
        public RibbonControlEventArgs(RibbonControl control)
        {
            Control = control;
        }

        public RibbonControl Control { get; }
    }

    public class RibbonUIEventArgs : EventArgs
    {
    }

    public abstract class RibbonComponent : Component
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public object Tag { get; set; }

        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout = true) { }
    }

    public abstract class RibbonControl : RibbonComponent
    {
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public string ScreenTip { get; set; }
        public string SuperTip { get; set; }
    }

    public class RibbonButton : RibbonControl
    {
        public System.Drawing.Image Image { get; set; }
        public bool ShowImage { get; set; }

        public event RibbonControlEventHandler Click;

        /// <summary>Host side: what a click on the button does.</summary>
        public void PerformClick()
        {
            if (Enabled) Click?.Invoke(this, new RibbonControlEventArgs(this));
        }
    }

    public class RibbonSeparator : RibbonControl
    {
    }

    public class RibbonGroup : RibbonComponent
    {
        public IList<RibbonControl> Items { get; } = new List<RibbonControl>();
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

        public string RibbonType { get; set; } = "Microsoft.Project.Project";

        public event RibbonUIEventHandler Load;

        /// <summary>Host side: the host raises Load once the ribbon is shown.</summary>
        public void PerformLoad()
        {
            Load?.Invoke(this, new RibbonUIEventArgs());
        }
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
