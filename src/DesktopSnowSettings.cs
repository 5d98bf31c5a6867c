/*
 * Holds the desktop snow and decoration options as public fields, loads them from an XML file
 * whose root is desktopSnow, and writes them back. Read starts from the field defaults and returns
 * them unchanged when the file is absent. Otherwise it sets each field from an attribute: numbers
 * are clamped through Number, and flags are either opt-in (only "1" turns them on) or opt-out
 * (anything but "0" keeps them on). The version attribute and the presence of performanceProfile
 * decide how older files map onto newer fields. Save always writes version 3 with every field, and
 * Copy gives an independent instance for editing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
namespace DesktopFir {
    internal sealed class DesktopSnowSettings {
        public bool Enabled, FallingEnabled = true, CoverEnabled = true, TreeVisible = true;
        public bool Build = true;
        public bool WindowGarlands, WindowGarlandsInFullscreen = true, TreeWindEnabled, TreeCursorEnabled = true;
        public bool SnowmenFollowCursor = true, BranchLightingEnabled;
        public string WindowGarlandMode = "steady";
        public string WindowGarlandStyle = "globes";
        public int WindowGarlandColor;
        public int WindowGarlandSpacing = 32;
        public double WindowGarlandBrightness = 1.0;
        /// <summary>
        /// Alias for Density, so reading or writing either name touches the same value.
        /// </summary>
        public double SnowIntensity { get { return Density; } set { Density = value; } }
        /// <summary>
        /// Always reads false. Setting it to true forces RenderFpsMode to 30, and setting it to
        /// false changes nothing.
        /// </summary>
        public bool SnowFps25 { get { return false; } set { if (value) RenderFpsMode = 30; } }
        public string PerformanceProfile = "auto";
        internal PerformanceOptions CustomPerformance;
        /// <summary>
        /// Reads true whatever is assigned, because the setter discards its value; Save therefore
        /// always writes pauseFullscreen="1".
        /// </summary>
        public bool PauseFullscreen { get { return true; } set { } }
        public int RenderFpsMode = 30;
        public int SnowLayers = 4;
        public bool BallPhysicsEnabled = true;
        public bool SnowmanAnimationEnabled = true;
        public bool DecorationSwayEnabled = true;
        public bool AdvancedLightingEnabled = true;
        public double WindowSnowParticleAmount = 1.0;
        /// <summary>
        /// Derived from GraphicsQuality: true for quality 0 or 1. Setting it maps true to 1 and
        /// false to 2, so assigning true to a quality-0 object raises it to 1.
        /// </summary>
        public bool EnergySaving { get { return GraphicsQuality < 2; } set { GraphicsQuality = value ? 1 : 2; } }
        public int GraphicsQuality = 2;
        public int Mode, Direction, Hat, Scarf, ScarfStyle;
        public bool OnWindows = true, OnTaskbar = true, RandomAccessories = true;
        public double Density = 1.0, Wind = 0.1, Depth = 0.65;
        /// <summary>
        /// MemberwiseClone copies every field. CustomPerformance is the one mutable reference, so
        /// it gets its own Copy; edits to the copy's options cannot leak back into this instance.
        /// </summary>
        public DesktopSnowSettings Copy() { DesktopSnowSettings s=(DesktopSnowSettings)MemberwiseClone(); if(CustomPerformance!=null)s.CustomPerformance=CustomPerformance.Copy(); return s; }
        internal const double MaximumSnowIntensity = 5.0;

        /// <summary>
        /// The XML reader prohibits DTDs, resolves nothing and stops at 65536 characters. A wrong
        /// root name throws InvalidDataException with a localized message. Some fallbacks here
        /// differ from the field defaults, for example density 0.5 against 1.0 and snowLayers 3
        /// against 4.
        /// </summary>
        internal static DesktopSnowSettings Read(string path) {
            DesktopSnowSettings s = new DesktopSnowSettings();
            if(!File.Exists(path)) return s;
            using(XmlReader r = XmlReader.Create(path,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=65536})){XElement root=XElement.Load(r); if(root.Name!="desktopSnow") throw new InvalidDataException(AppLanguage.T("Некорректные настройки снегопада."));
            s.Enabled        = (string)root.Attribute("enabled") == "1";
            s.FallingEnabled = (string)root.Attribute("falling") != "0";
            s.CoverEnabled   = (string)root.Attribute("coverEnabled") != "0";
            s.TreeVisible    = (string)root.Attribute("treeVisible") != "0";
            s.TreeWindEnabled= (string)root.Attribute("treeWindEnabled") == "1";
            // When treeCursorEnabled is absent it follows treeWindEnabled in the opt-out sense.
            // With neither attribute present it is true, and with treeWindEnabled="0" it is false.
            s.TreeCursorEnabled = root.Attribute("treeCursorEnabled")==null
                ? (string)root.Attribute("treeWindEnabled") != "0"
                : (string)root.Attribute("treeCursorEnabled") != "0";
            s.WindowGarlands = (string)root.Attribute("windowGarlands") == "1";
            s.WindowGarlandsInFullscreen = (string)root.Attribute("windowGarlandsInFullscreen") != "0";
            s.WindowGarlandMode = GarlandModes.Normalize("globes",(string)root.Attribute("windowGarlandMode"));
            string garlandStyle = (string)root.Attribute("windowGarlandStyle");
            // Only "lights" and "retro" are kept; a missing or unknown style becomes "globes".
            s.WindowGarlandStyle = garlandStyle=="lights"||garlandStyle=="retro"?garlandStyle:"globes";
            // The cast truncates the clamped double, so windowGarlandColor="3.7" gives 3 and "9"
            // gives 6.
            s.WindowGarlandColor = (int)Number(root,"windowGarlandColor",0,6,0);
            s.WindowGarlandSpacing = (int)Number(root,"windowGarlandSpacing",WindowGarland.MinimumSpacing,WindowGarland.MaximumSpacing,32);
            s.WindowGarlandBrightness = Number(root,"windowGarlandBrightness",0,1,1);
            // A missing or unparsable version leaves 0. Below 3, SnowmenFollowCursor is forced on,
            // and below 2, Build is forced on.
            int version; int.TryParse((string)root.Attribute("version"), out version);
            s.SnowmenFollowCursor = version<3 || (string)root.Attribute("snowmenFollowCursor") != "0";
            s.Build   = version >= 2 ? (string)root.Attribute("build")   != "0" : true;
            s.PauseFullscreen = (string)root.Attribute("pauseFullscreen") != "0";
            // EnergySaving sets GraphicsQuality to 1 or 2 first, then a valid quality of 0–2
            // overrides it. For example, energySaving="1" with quality="0" gives 0.
            s.EnergySaving = (string)root.Attribute("energySaving") == "1"; int quality;
            if(int.TryParse((string)root.Attribute("quality"),out quality)&&quality>=0&&quality<=2)s.GraphicsQuality=quality;
            // A missing performanceProfile marks a file written before profiles existed. Such a
            // file gets profile "custom", 30 fps and snowman animation on, ignoring renderFps and
            // snowmanAnimation.
            string profileText=(string)root.Attribute("performanceProfile");
            s.PerformanceProfile=profileText==null?"custom":PerformanceProfilePolicy.Normalize(profileText);
            // When profiles exist, renderFps is clamped to 0–1000 with fallback 60 before
            // FrameRatePolicy.Normalize.
            s.RenderFpsMode=profileText!=null?(int)Number(root,"renderFps",0,1000,60):30;
            s.RenderFpsMode=FrameRatePolicy.Normalize(s.RenderFpsMode);
            s.SnowLayers = (int)Number(root,"snowLayers",1,4,3);
            s.BallPhysicsEnabled=(string)root.Attribute("ballPhysics")!="0";
            s.SnowmanAnimationEnabled=profileText==null||(string)root.Attribute("snowmanAnimation")!="0";
            s.DecorationSwayEnabled=(string)root.Attribute("decorationSway")!="0";
            s.AdvancedLightingEnabled=(string)root.Attribute("advancedLighting")!="0";
            // An absent branchLighting inherits AdvancedLightingEnabled, so this line must stay
            // after the advancedLighting line.
            s.BranchLightingEnabled=root.Attribute("branchLighting")==null?s.AdvancedLightingEnabled:(string)root.Attribute("branchLighting")!="0";
            s.WindowSnowParticleAmount = Number(root,"windowSnowParticles",0,1.5,1.0);
            s.OnWindows   = (string)root.Attribute("windows")   != "0";
            s.OnTaskbar   = (string)root.Attribute("taskbar")   != "0";
            s.RandomAccessories = (string)root.Attribute("random") != "0";
            s.Mode = (int)Number(root,"mode",0,2,0); s.Direction=(int)Number(root,"direction",0,7,0);
            s.Hat=(int)Number(root,"hat",0,3,0); s.Scarf=(int)Number(root,"scarf",0,5,0); s.ScarfStyle=(int)Number(root,"scarfStyle",0,1,0);
            s.Density = Number(root,"density",0,MaximumSnowIntensity,0.5); s.Wind=Number(root,"wind",0,1,0.1);
            s.Depth=Number(root,"depth",0,1,0.65);
            // PerformanceOptions.Read receives GraphicsQuality, so it must run after quality is
            // parsed. If it yields null, PerformanceProfilePolicy.CaptureCustom is called on the
            // settings instead.
            s.CustomPerformance=PerformanceOptions.Read(root.Element("performanceCustom"),s.GraphicsQuality);
            if(s.CustomPerformance==null)PerformanceProfilePolicy.CaptureCustom(s); }
            return s;
        }
        /// <summary>
        /// Parses with the invariant culture, so "0.5" reads the same under any locale. A missing,
        /// unparsable or non-finite value returns the fallback unclamped. Otherwise the value is
        /// clamped to low..high, so density="7" gives 5.0 and density="abc" gives 0.5.
        /// </summary>
        static double Number(XElement root,string key,double low,double high,double fallback){
            double value;
            if(!double.TryParse((string)root.Attribute(key),NumberStyles.Float,CultureInfo.InvariantCulture,out value)||
                !Scene.IsFinite(value))return fallback;
            return Math.Max(low,Math.Min(high,value));
        }

        /// <summary>
        /// Writes version 3, so a later Read takes the snowmenFollowCursor and build attributes as
        /// stored. Garland mode, profile and fps are normalized, snowLayers is clamped to 1–4, and
        /// snowFps is always 30. Without CustomPerformance, PerformanceOptions.Capture(this)
        /// supplies the child element. Other values are written as they stand, and Read
        /// re-validates them, for example turning an unknown garland style into "globes".
        /// </summary>
        internal void Save(string path) {
            Scene.WriteXml(path, new XElement("desktopSnow",
                new XAttribute("version","3"),
                new XAttribute("enabled", Enabled?"1":"0"),
                new XAttribute("falling", FallingEnabled?"1":"0"),
                new XAttribute("coverEnabled", CoverEnabled?"1":"0"),
                new XAttribute("treeVisible", TreeVisible?"1":"0"),
                new XAttribute("windowGarlands", WindowGarlands?"1":"0"),
                new XAttribute("windowGarlandsInFullscreen",WindowGarlandsInFullscreen?"1":"0"),
                new XAttribute("windowGarlandMode",GarlandModes.Normalize("globes",WindowGarlandMode)),
                new XAttribute("windowGarlandColor",WindowGarlandColor),
                new XAttribute("windowGarlandSpacing",WindowGarlandSpacing),
                new XAttribute("windowGarlandBrightness",WindowGarlandBrightness),
                new XAttribute("build", Build?"1":"0"),
                new XAttribute("pauseFullscreen", PauseFullscreen?"1":"0"),
                new XAttribute("energySaving", EnergySaving?"1":"0"),
                new XAttribute("quality",GraphicsQuality),
                new XAttribute("snowFps",30),
                new XAttribute("windows", OnWindows?"1":"0"),
                new XAttribute("taskbar", OnTaskbar?"1":"0"),
                new XAttribute("random", RandomAccessories?"1":"0"), new XAttribute("performanceProfile",PerformanceProfilePolicy.Normalize(PerformanceProfile)),
                new XAttribute("renderFps",FrameRatePolicy.Normalize(RenderFpsMode)),
                new XAttribute("snowLayers", Math.Max(1,Math.Min(4,SnowLayers))),
                new XAttribute("ballPhysics",BallPhysicsEnabled?"1":"0"), new XAttribute("snowmanAnimation",SnowmanAnimationEnabled?"1":"0"),
                new XAttribute("decorationSway",DecorationSwayEnabled?"1":"0"),
                new XAttribute("advancedLighting",AdvancedLightingEnabled?"1":"0"),
                new XAttribute("branchLighting",BranchLightingEnabled?"1":"0"),
                new XAttribute("windowSnowParticles",WindowSnowParticleAmount), (CustomPerformance??PerformanceOptions.Capture(this)).Write(),
                new XAttribute("snowmenFollowCursor",SnowmenFollowCursor?"1":"0"),
                new XAttribute("treeWindEnabled",TreeWindEnabled?"1":"0"),
                new XAttribute("treeCursorEnabled",TreeCursorEnabled?"1":"0"),
                new XAttribute("windowGarlandStyle",WindowGarlandStyle),
                new XAttribute("mode", Mode),
                new XAttribute("direction", Direction),
                new XAttribute("hat", Hat),
                new XAttribute("scarf", Scarf),
                new XAttribute("scarfStyle", ScarfStyle),
                new XAttribute("density", Density), new XAttribute("wind", Wind), new XAttribute("depth", Depth)));
        }
    }
}
