// Stands in for AutoCAD's plotting (PlottingServices, PlotSettingsValidator) here: it accepts the calls and renders
// nothing; no plot device is installed, so a device offers no media.
using System;
using System.Collections.Specialized;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// PlotType, StdScaleType, ProcessPlotState and MatchingPolicy hold only some of the members
    /// that AutoCAD's enums offer.
    /// </summary>
    public enum PlotType
    {
        Display = 0,
        Extents = 1
    }

    public enum StdScaleType
    {
        ScaleToFit = 0
    }

    /// <summary>Keeps the media name on the settings; the other settings are not kept here.</summary>
    public class PlotSettingsValidator
    {
        internal PlotSettingsValidator()
        {
        }

        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName)
        {
        }

        public void RefreshLists(PlotSettings plotSet)
        {
        }

        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet) => new StringCollection();

        public void SetCanonicalMediaName(PlotSettings plotSet, string mediaName) => plotSet.CanonicalMediaName = mediaName;

        public void SetPlotType(PlotSettings plotSet, PlotType plotType)
        {
        }

        public void SetUseStandardScale(PlotSettings plotSet, bool useStandard)
        {
        }

        public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType)
        {
        }

        public void SetPlotCentered(PlotSettings plotSet, bool isCentered)
        {
        }
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState
    {
        NotPlotting = 0
    }

    public enum MatchingPolicy
    {
        MatchEnabled
    }

    public static class PlotFactory
    {
        /// <summary>
        /// Always NotPlotting here, while AutoCAD reports whether a plot or publish job is under
        /// way.
        /// </summary>
        public static ProcessPlotState ProcessPlotState => ProcessPlotState.NotPlotting;

        public static PlotEngine CreatePublishEngine() => new PlotEngine();
    }

    /// <summary>Renders nothing and writes no file.</summary>
    public class PlotEngine : IDisposable
    {
        internal PlotEngine()
        {
        }

        public void BeginPlot(PlotProgressDialog plotProgress, object parameters)
        {
        }

        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
        {
        }

        public void BeginGenerateGraphics(object parameters)
        {
        }

        public void EndGenerateGraphics(object parameters)
        {
        }

        public void EndPage(object parameters)
        {
        }

        public void EndDocument(object parameters)
        {
        }

        public void EndPlot(object parameters)
        {
        }

        public void Dispose()
        {
        }
    }

    public class PlotProgressDialog
    {
        internal PlotProgressDialog()
        {
        }
    }

    public class PlotInfo
    {
        public ObjectId Layout { get; set; }

        public PlotSettings OverrideSettings { get; set; }

        public PlotConfig DeviceOverride { get; set; }
    }

    /// <summary>Substitutes nothing here.</summary>
    public class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }

        public void Validate(PlotInfo info)
        {
        }
    }

    public class PlotPageInfo
    {
    }

    public class PlotConfig
    {
        internal PlotConfig()
        {
        }
    }

    /// <summary>Keeps the configuration made current; no device file stands behind it.</summary>
    public static class PlotConfigManager
    {
        public static PlotConfig CurrentConfig { get; private set; }

        public static PlotConfig SetCurrentConfig(string deviceName) => CurrentConfig = new PlotConfig();
    }
}
