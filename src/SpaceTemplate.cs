/*
 * Checks and installs a "space template": one XML bundle that holds a fir scene, desktop-snow
 * settings and an optional tree library. Export reads the three source files, runs them through
 * Validate and writes a new bundle. ApplyFirstRun takes a bundle from disk or the embedded default
 * and validates it. It stages the three files in a per-run folder, publishes a pending journal
 * that holds their SHA-256 hashes, then hands over to Recover. Recover moves the files into place,
 * may add an initial-snow ticket and writes the applied marker, so an interrupted run can resume
 * from the journal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace DesktopFir {
 internal static class SpaceTemplate {
  /// <summary>
  /// Marker, journal and ticket all carry the same 32-hex id. HasPendingInitialSnow and Recover use
  /// that id to tie them together.
  /// </summary>
  internal const string Marker = ".rendano-space-template.applied";
  internal const string Pending = ".rendano-space-template.pending";
  internal const string InitialSnowPending = ".rendano-initial-snow.pending";
  /// <summary>
  /// 64 × 1024 × 1024 = 67,108,864, applied as MaxCharactersInDocument; a larger document makes the
  /// reader throw.
  /// </summary>
  private const long Limit = 64L * 1024L * 1024L;
  private static XElement Read(string path) {
   // DTDs are rejected and no resolver is set, so no external entity or document is ever loaded.
   XmlReaderSettings settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=Limit};
   using(XmlReader reader=XmlReader.Create(path,settings)) return XElement.Load(reader);
  }
  /// <summary>
  /// Same settings as the path overload; used for the embedded default template.
  /// </summary>
  private static XElement Read(System.IO.Stream stream) {
   XmlReaderSettings settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=Limit};
   using(XmlReader reader=XmlReader.Create(stream,settings)) return XElement.Load(reader);
  }
  /// <summary>
  /// CreateNew throws if the path already exists, so nothing is overwritten. Flush(true) forces the
  /// bytes to disk before a caller's File.Move publishes the file under its final name.
  /// </summary>
  private static void WriteNew(string path,XElement root) {
   using(FileStream file=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
    new XDocument(root).Save(file);
    file.Flush(true);
   }
  }
  /// <summary>
  /// Returns 64 uppercase hex characters. Callers compare with OrdinalIgnoreCase.
  /// </summary>
  private static string Hash(string path) {
   using(FileStream file=File.OpenRead(path))
    using(SHA256 sha=SHA256.Create())
     return BitConverter.ToString(sha.ComputeHash(file)).Replace("-","");
  }
  private static void CheckScene(XElement node) {
   if(node==null||node.Name!="fir") throw new InvalidDataException(AppLanguage.T("В шаблоне отсутствует корректная ёлка."));
   // The highest accepted version is whatever a fresh Scene writes. A missing version attribute is
   // allowed; a present one must parse and lie in 1..that value.
   int sceneVersion=(int)new Scene().ToElement().Attribute("version");
   int version;
   if(node.Attribute("version")!=null&&(!int.TryParse((string)node.Attribute("version"),out version)||version<1||version>sceneVersion))
    throw new InvalidDataException(AppLanguage.T("Версия ёлки в шаблоне не поддерживается."));
   string basis=(string)node.Attribute("base");
   if(basis!=null&&Array.IndexOf(new string[]{"tinsel","tinsel-gold","gifts","knit","knit-red","snow","none"},basis)<0)
    throw new InvalidDataException(AppLanguage.T("Неизвестное основание ёлки в шаблоне."));
   CheckStyle(node.Element("treeStyle")); CheckStyle(node.Element("baseStyle"));
   foreach(XElement toy in node.Elements("toy")) {
    string shape=(string)toy.Attribute("shape");
    double x,y;
    // Positions are normalized, so 0 ≤ x,y ≤ 1; for example x=1.2 is rejected. The variables x and
    // y are reused below for the strand end point.
    if(!Catalog.Contains(shape)||!Number(toy,"x",out x)||!Number(toy,"y",out y)||x<0||x>1||y<0||y>1) throw new InvalidDataException(AppLanguage.T("Некорректное украшение в шаблоне."));
    if(Catalog.IsStrand(shape)&&(!Number(toy,"endX",out x)||!Number(toy,"endY",out y)||x<0||x>1||y<0||y>1)) throw new InvalidDataException(AppLanguage.T("Некорректные концы гирлянды в шаблоне."));
    ColorValue(toy,"color"); CheckStyle(toy.Element("style"));
    // Scale allows 0.1..4 and brightness allows 0..1. Plane must be a whole number 0, 1 or 2.
    Range(toy,"scale",.1,4,false);Range(toy,"brightness",0,1,false);Range(toy,"plane",0,2,true);
   }
   // The full parse runs only after the attribute checks have passed. Snow cover is limited to one
   // element and is then validated against the parsed scene.
   Scene parsed=Scene.ReadElement(node);
   if(node.Elements("snowCover").Count()>1) throw new InvalidDataException(AppLanguage.T("Повторяющийся стартовый снежный покров."));
   if(parsed.StartupSnowCover!=null)
    TreeLibrary.ReadSnow(parsed.StartupSnowCover,parsed);
  }
  private static void ColorValue(XElement node,string name) {
   Color color;
   if(node.Attribute(name)!=null&&!Scene.TryColor((string)node.Attribute(name),out color)) throw new InvalidDataException(AppLanguage.T("Некорректный цвет ")+name+AppLanguage.T(" в шаблоне."));
  }
  private static void CheckStyle(XElement style) {
   if(style==null) return;
   ColorValue(style,"tint");
   foreach(string name in new string[]{"exposure","contrast","saturation","fill"}) Range(style,name,-1,1,false);
   if(style.Elements("basis").Count()>1) throw new InvalidDataException(AppLanguage.T("Повторяющееся основание цвета в шаблоне."));
   XElement basis=style.Element("basis");
   if(basis!=null) {
    if(basis.Element("basis")!=null) throw new InvalidDataException(AppLanguage.T("Некорректная вложенность цвета в шаблоне."));
    CheckStyle(basis);
   }
  }
  /// <summary>
  /// A missing attribute yields null, which TryParse rejects. Invariant culture means "0.5" parses
  /// but "0,5" does not, and NaN or infinity fails IsFinite.
  /// </summary>
  private static bool Number(XElement node,string name,out double value) {
   return double.TryParse((string)node.Attribute(name),NumberStyles.Float,CultureInfo.InvariantCulture,out value)&&Scene.IsFinite(value);
  }
  /// <summary>
  /// An absent attribute passes. With integer set, "2" passes while "1.5" fails the Floor
  /// comparison.
  /// </summary>
  private static void Range(XElement node,string name,double min,double max,bool integer) {
   if(node.Attribute(name)==null) return;
   double value;
   if(!Number(node,name,out value)||value<min||value>max||(integer&&value!=Math.Floor(value))) throw new InvalidDataException(AppLanguage.T("Некорректный параметр ")+name+AppLanguage.T(" в шаблоне."));
  }
  private static void CheckSettings(XElement node) {
   // Settings must be a flat element with no children, and at most 60,000 characters when
   // serialized without formatting.
   if(node.HasElements||node.ToString(SaveOptions.DisableFormatting).Length>60000) throw new InvalidDataException(AppLanguage.T("Настройки снегопада в шаблоне слишком велики или имеют неизвестные разделы."));
   // Each of these flags may only be 0 or 1.
   foreach(string name in new string[]{"enabled","falling","coverEnabled","treeVisible","windowGarlands","windowGarlandsInFullscreen","build","pauseFullscreen","energySaving","windows","taskbar","random"}) Range(node,name,0,1,true);
   foreach(string name in new string[]{"density","wind","depth","windowGarlandBrightness"}) Range(node,name,0,1,false);
   Range(node,"quality",0,2,true);Range(node,"mode",0,2,true);Range(node,"direction",0,7,true);
   Range(node,"hat",0,3,true);Range(node,"scarf",0,5,true);
   Range(node,"scarfStyle",0,1,true);
   Range(node,"windowGarlandColor",0,6,true);
   Range(node,"windowGarlandSpacing",WindowGarland.MinimumSpacing,WindowGarland.MaximumSpacing,true);
   string fps=(string)node.Attribute("snowFps");
   string garland=(string)node.Attribute("windowGarlandStyle");
   string mode=(string)node.Attribute("windowGarlandMode");
   // A garland mode is accepted only if normalizing it against "globes" returns it unchanged.
   if((fps!=null&&fps!="25"&&fps!="30")||(garland!=null&&garland!="globes"&&garland!="lights"&&garland!="retro")||(mode!=null&&GarlandModes.Normalize("globes",mode)!=mode)) throw new InvalidDataException(AppLanguage.T("Неизвестный режим снегопада или гирлянды в шаблоне."));
  }
  /// <summary>
  /// The order matters: Validate returns parts in this order, and Recover matches journal entries
  /// to these names by index.
  /// </summary>
  private static readonly string[] Names=new string[]{"scene.xml","desktop-snow.xml","trees.xml"};
  private static XElement[] Validate(XElement root) {
   // The root needs version "1" and two or three children: exactly one fir, exactly one
   // desktopSnow and at most one trees, with nothing else.
   if(root==null||root.Name!="spaceTemplate"||(string)root.Attribute("version")!="1"||root.Elements().Count()<2||root.Elements().Count()>3||root.Elements().Any(e=>e.Name!="fir"&&e.Name!="desktopSnow"&&e.Name!="trees")||root.Elements("fir").Count()!=1||root.Elements("desktopSnow").Count()!=1||root.Elements("trees").Count()>1)
    throw new InvalidDataException(AppLanguage.T("Неизвестный или неполный формат шаблона пространства."));
   // A missing library becomes an empty version-1 trees element, so three parts are always
   // returned.
   XElement scene=root.Element("fir"),settings=root.Element("desktopSnow"),trees=root.Element("trees")??new XElement("trees",new XAttribute("version",1));
   CheckScene(scene);
   if(settings==null||trees==null||(string)settings.Attribute("version")!="2"||(string)trees.Attribute("version")!="1") throw new InvalidDataException(AppLanguage.T("Некорректные настройки или библиотека в шаблоне."));
   CheckSettings(settings);
   if(trees.Elements().Any(e=>e.Name!="tree")) throw new InvalidDataException(AppLanguage.T("Некорректная библиотека ёлок в шаблоне."));
   Guid ignored;
   foreach(XElement organic in trees.Elements("tree")) {
    // Every saved tree needs a GUID id and exactly one fir, which is checked like the main scene.
    if(!Guid.TryParse((string)organic.Attribute("id"),out ignored)||organic.Elements("fir").Count()!=1) throw new InvalidDataException(AppLanguage.T("Некорректная сохранённая ёлка в шаблоне."));
    CheckScene(organic.Element("fir"));
   }
   // left, top and height are removed from a copy, so the caller's bundle is left unchanged.
   XElement normalized=new XElement(scene);
   foreach(string name in new string[]{"left","top","height"}) {
    XAttribute attribute=normalized.Attribute(name);
    if(attribute!=null) attribute.Remove();
   }
   // The returned elements are copies detached from the input root, ready to be saved as
   // standalone documents.
   return new XElement[]{normalized,new XElement(settings),new XElement(trees)};
  }
  /// <summary>
  /// An empty treesPath exports an empty library. Because WriteNew is used, an existing destination
  /// file makes Export throw.
  /// </summary>
  internal static void Export(string destination,string scenePath,string settingsPath,string treesPath) {
   XElement scene=Read(scenePath),settings=Read(settingsPath),trees=string.IsNullOrEmpty(treesPath)?new XElement("trees",new XAttribute("version",1)):Read(treesPath);
   XElement bundle=new XElement("spaceTemplate",new XAttribute("version",1),scene,settings,trees);
   XElement[] parts=Validate(bundle);
   WriteNew(destination,new XElement("spaceTemplate",new XAttribute("version",1),parts));
  }
  internal static void ValidateBundle(string path) { Validate(Read(path)); }
  /// <summary>
  /// True only if both files exist, carry the expected root names and version "1", and share the
  /// same non-empty id. Malformed XML throws from Read.
  /// </summary>
  internal static bool HasPendingInitialSnow(string directory) {
   string applied=Path.Combine(directory,Marker),pending=Path.Combine(directory,InitialSnowPending);
   if(!File.Exists(applied)||!File.Exists(pending)) return false;
   XElement a=Read(applied),p=Read(pending);
   return a.Name=="spaceTemplateApplied"&&p.Name=="initialSnowPending"&&(string)a.Attribute("version")=="1"&&
    (string)p.Attribute("version")=="1"&&!string.IsNullOrEmpty((string)a.Attribute("id"))&&
    (string)a.Attribute("id")==(string)p.Attribute("id");
  }
  /// <summary>
  /// The ticket is deleted only when it belongs to the applied marker; otherwise it is left alone.
  /// </summary>
  internal static void FinishInitialSnow(string directory) {
   if(HasPendingInitialSnow(directory)) File.Delete(Path.Combine(directory,InitialSnowPending));
  }
  /// <summary>
  /// Returns false when the marker exists, when any target file or folder already exists, or when
  /// no embedded default is found. Returns true after applying or resuming.
  /// </summary>
  internal static bool ApplyFirstRun(string directory,string bundlePath) {
   string marker=Path.Combine(directory,Marker),pending=Path.Combine(directory,Pending);
   if(File.Exists(marker)||Directory.Exists(marker)) return false;
   if(Directory.Exists(pending)) throw new IOException(AppLanguage.T("Путь журнала шаблона занят папкой."));
   // A journal without a marker means an earlier run stopped after publishing the journal, so that
   // run is finished instead of starting a new one.
   if(File.Exists(pending)) { Recover(directory,pending,marker); return true; }
   // Any existing scene, settings or library counts as existing user data, and then the template
   // is not applied.
   foreach(string name in Names) {
    string path=Path.Combine(directory,name);
    if(File.Exists(path)||Directory.Exists(path)) return false;
   }
   XElement bundle;
   if(!string.IsNullOrEmpty(bundlePath)&&File.Exists(bundlePath)) bundle=Read(bundlePath);
   else using(System.IO.Stream stream=typeof(SpaceTemplate).Assembly.GetManifestResourceStream("DesktopFir.DefaultSpaceTemplate.xml")) { if(stream==null) return false; bundle=Read(stream); }
   XElement[] values=Validate(bundle);
   // "N" formatting gives 32 hex digits with no dashes; Recover rebuilds the stage path from this
   // id.
   string id=Guid.NewGuid().ToString("N"),stage=Path.Combine(directory,".rendano-template-"+id);
   Directory.CreateDirectory(stage);
   XElement manifest=new XElement("spaceTemplatePending",new XAttribute("version",1),new XAttribute("id",id));
   try {
    // Each staged file is hashed right after it is written, and its entry is added to the manifest
    // in Names order.
    for(int i=0;i<Names.Length;i++) {
     string seed=Path.Combine(stage,Names[i]);
     WriteNew(seed,values[i]);
     manifest.Add(new XElement("file",new XAttribute("name",Names[i]),new XAttribute("sha256",Hash(seed))));
    }
    // The journal is written under a temporary name and then moved. Recover therefore never sees a
    // half-written journal, and the move fails if a journal already appeared.
    string tempPending=pending+"."+id+".tmp";
    try {
     WriteNew(tempPending,manifest);
     File.Move(tempPending,pending);
    } finally {
     if(File.Exists(tempPending)) File.Delete(tempPending);
    }
   } catch {
    // Staged files are removed only if the journal was never published. Once it exists, Recover
    // needs the stage contents to resume.
    if(!File.Exists(pending)&&Directory.Exists(stage)) {
     foreach(string name in Names) {
      string path=Path.Combine(stage,name);
      if(File.Exists(path)) File.Delete(path);
     }
     Directory.Delete(stage);
    }
    throw;
   }
   Recover(directory,pending,marker);
   return true;
  }
  /// <summary>
  /// All three entries are verified before anything is moved, so a mismatch stops the process with
  /// the directory unchanged.
  /// </summary>
  private static void Recover(string directory,string pending,string marker) {
   XElement manifest=Read(pending);
   Guid id;
   if(manifest.Name!="spaceTemplatePending"||(string)manifest.Attribute("version")!="1"||!Guid.TryParseExact((string)manifest.Attribute("id"),"N",out id)) throw new InvalidDataException(AppLanguage.T("Повреждён журнал применения шаблона."));
   string stage=Path.Combine(directory,".rendano-template-"+id.ToString("N"));
   XElement[] files=manifest.Elements("file").ToArray();
   // The journal must list exactly three entries, one per name in Names.
   if(files.Length!=Names.Length) throw new InvalidDataException(AppLanguage.T("Неполный журнал применения шаблона."));
   for(int i=0;i<Names.Length;i++) {
    string expected=(string)files[i].Attribute("sha256"),name=(string)files[i].Attribute("name");
    // Entries must follow Names order, and each hash must be exactly 64 hex digits.
    if(name!=Names[i]||expected==null||expected.Length!=64||!expected.All(System.Uri.IsHexDigit)) throw new InvalidDataException(AppLanguage.T("Некорректный журнал применения шаблона."));
    string dest=Path.Combine(directory,name),seed=Path.Combine(stage,name);
    // A target that is already present must match its recorded hash, as after a move from an
    // earlier run. A missing target needs a staged copy whose hash matches.
    if(File.Exists(dest)) { if(!string.Equals(Hash(dest),expected,StringComparison.OrdinalIgnoreCase)) throw new IOException(AppLanguage.T("Файл ")+name+AppLanguage.T(" был изменён; восстановление шаблона остановлено.")); }
    else if(!File.Exists(seed)||!string.Equals(Hash(seed),expected,StringComparison.OrdinalIgnoreCase)) throw new IOException(AppLanguage.T("Отсутствуют проверенные данные для восстановления шаблона."));
   }
   // Only missing targets are moved, so rerunning after a partial move completes the rest.
   for(int i=0;i<Names.Length;i++) { string dest=Path.Combine(directory,Names[i]); if(!File.Exists(dest)) File.Move(Path.Combine(stage,Names[i]),dest); }
   // If the installed scene has snow cover, an initial-snow ticket with this id is created. An
   // existing ticket with another id stops the process.
   if(Read(Path.Combine(directory,"scene.xml")).Element("snowCover")!=null) {
    string initial=Path.Combine(directory,InitialSnowPending);
    if(File.Exists(initial)) {
     XElement ticket=Read(initial);
     if(ticket.Name!="initialSnowPending"||(string)ticket.Attribute("version")!="1"||(string)ticket.Attribute("id")!=id.ToString("N")) throw new IOException(AppLanguage.T("Занят журнал начального снега."));
    } else {
     string temp=initial+"."+Guid.NewGuid().ToString("N")+".tmp";
     try {
      WriteNew(temp,new XElement("initialSnowPending",new XAttribute("version",1),new XAttribute("id",id.ToString("N"))));
      File.Move(temp,initial);
     } finally { if(File.Exists(temp)) File.Delete(temp); }
    }
   }
   // The marker is published last, through a temporary file and a move. Once it exists,
   // ApplyFirstRun returns false on later runs.
   string mark=marker+"."+Guid.NewGuid().ToString("N")+".tmp";
   try { WriteNew(mark,new XElement("spaceTemplateApplied",new XAttribute("version",1),new XAttribute("id",id.ToString("N")))); File.Move(mark,marker); }
   finally { if(File.Exists(mark)) File.Delete(mark); }
   // Cleanup is best effort after the marker is written: IO and access errors are ignored. Staged
   // files are deleted only while they still match their hash, and the folder only when it is
   // empty.
   try {
    File.Delete(pending);
    if(Directory.Exists(stage)) {
     for(int i=0;i<Names.Length;i++) {
      string path=Path.Combine(stage,Names[i]);
      if(File.Exists(path)&&string.Equals(Hash(path),(string)files[i].Attribute("sha256"),StringComparison.OrdinalIgnoreCase)) File.Delete(path);
     }
     if(!Directory.EnumerateFileSystemEntries(stage).Any()) Directory.Delete(stage);
    }
   } catch(IOException) { } catch(UnauthorizedAccessException) { }
  }
 }
}
