/*
 * Builds a WPF side panel that edits the StyleChoice of one selected object: its tint, size, four
 * material levels, glow strength and garland glow mode, plus copying and pasting a whole style.
 * The constructor creates the controls and then moves the slider rows into two SettingsFoldout
 * sections named with layoutKey. Load fills every control from a StyleChoice, and the loading flag
 * stops the control events from feeding back into it. After that, user edits write into the value
 * field, raise Changed for live updates and raise Committed when an edit is finished. Load has to
 * run before editing, because kind and natural are set only there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DesktopFir {
/// <summary>
/// Original sets only Glow and Scale to 1, so Material stays at its default and Mode stays null.
/// </summary>
struct StyleChoice { public OrnamentStyle Material; public double Glow,Scale; public string Mode; public static StyleChoice Original{get{return new StyleChoice{Glow=1,Scale=1};}}}
sealed class StylePanel:StackPanel {
 readonly Slider light,brightness,contrast,saturation,glow; readonly ColorTonePicker color=new ColorTonePicker(AppLanguage.T("Цвет украшения")); readonly ComboBox mode=new ComboBox(); readonly Grid sizeRow=new Grid{MinHeight=34,Margin=new Thickness(0,8,0,16)}; readonly TextBlock sizeValue=new TextBlock{VerticalAlignment=VerticalAlignment.Center,TextAlignment=TextAlignment.Center,MinWidth=42}; readonly DockPanel modeRow=new DockPanel{Margin=new Thickness(0,8,0,4)};
 /// <summary>
 /// The copied fields hold the snapshot taken by the copy button: the style, the object kind, its
 /// effective color and whether glow was shown.
 /// </summary>
 StyleChoice value,copied; Color natural,copiedColor; string kind,copiedKind; bool loading,copiedEmissive; readonly Button paste=new Button{Content=AppLanguage.T("Применить стиль"),IsEnabled=false}; public event Action Changed,Committed;
 /// <summary>
 /// StyleChoice is a struct, so callers get a copy of the style.
 /// </summary>
 public StyleChoice Value{get{return value;}}
 public StylePanel():this("ornament"){}
 readonly string layoutKey; SettingsFoldout materialDetails,lightDetails;
 public StylePanel(string key){
  layoutKey=key;
  // A null tint from the picker means a reset. The material goes back to its original color, glow
  // returns to 1 if it is shown, a light strand gets its default mode, and Load refreshes every
  // control.
  Margin=new Thickness(0); color.Changed+=tint=>{ if(tint!=null)value.Material.Tint=tint;else{value.Material=value.Material.WithOriginalColor(); if(glow.Visibility==Visibility.Visible)value.Glow=1;if(Catalog.IsLightStrand(kind))value.Mode=GarlandModes.DefaultFor(kind); Load(kind,natural,value,glow.Visibility==Visibility.Visible);} Notify();}; color.Committed+=Commit;
  Children.Add(color);
  // One star-sized column holds the label, and three auto-sized columns hold minus, the value and
  // plus.
  sizeRow.ColumnDefinitions.Add(new ColumnDefinition()); for(int column=0;column<3;column++)sizeRow.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  sizeRow.Children.Add(new TextBlock{Text=AppLanguage.T("Размер"),VerticalAlignment=VerticalAlignment.Center});
  Button minus=new Button{Content="−",Width=34,Height=34,Padding=new Thickness(0),FontSize=16,VerticalAlignment=VerticalAlignment.Center},plus=new Button{Content="+",Width=34,Height=34,Padding=new Thickness(0),FontSize=16,VerticalAlignment=VerticalAlignment.Center};
  // Each click changes the scale by 0.05, which shows as 0.5 on the display, since the display
  // multiplies the scale by 10.
  Grid.SetColumn(minus,1);Grid.SetColumn(sizeValue,2);Grid.SetColumn(plus,3);sizeRow.Children.Add(minus);sizeRow.Children.Add(sizeValue);sizeRow.Children.Add(plus);minus.Click+=delegate{ChangeSize(-0.05);};plus.Click+=delegate{ChangeSize(0.05);};
  AutomationProperties.SetName(minus,AppLanguage.T("Уменьшить выбранный объект"));AutomationProperties.SetName(plus,AppLanguage.T("Увеличить выбранный объект"));
  Children.Add(sizeRow);
  // The material sliders run from -100 to 100 and start at 0, while glow runs from 0 to 100.
  // Adjustment adds each row to this panel for now.
  light=Adjustment(AppLanguage.T("Заполняющий свет"),-100,0);brightness=Adjustment(AppLanguage.T("Яркость"),-100,0);contrast=Adjustment(AppLanguage.T("Контраст"),-100,0);saturation=Adjustment(AppLanguage.T("Насыщенность"),-100,0);glow=Adjustment(AppLanguage.T("Свечение"),0,100);
  TextBlock modeLabel=new TextBlock{Text=AppLanguage.T("Режим свечения"),Margin=new Thickness(0,0,0,6)}; DockPanel.SetDock(modeLabel,Dock.Top);modeRow.Children.Add(modeLabel);
  // The selected index is used as an index into GarlandModes.Ids. The handler does nothing while
  // loading or when the selection is cleared to -1.
  mode.ItemsSource=GarlandModes.Names;AutomationProperties.SetName(mode,AppLanguage.T("Режим свечения гирлянды")); mode.SelectionChanged+=delegate{ if(loading||mode.SelectedIndex<0)return; value.Mode=GarlandModes.Ids[mode.SelectedIndex]; Notify(); Commit();}; modeRow.Children.Add(mode);
  Children.Add(modeRow);
  UniformGrid actions=new UniformGrid{Columns=2,Margin=new Thickness(0,14,0,0)}; Button copy=new Button{Content=AppLanguage.T("Копировать"),ToolTip=AppLanguage.T("Копировать стиль"),Margin=new Thickness(0,0,4,0)};paste.Margin=new Thickness(4,0,0,0);paste.Content=AppLanguage.T("Применить");paste.ToolTip=AppLanguage.T("Применить скопированный стиль");
  // When there is no tint, the natural color is stored instead, so a paste onto another kind can
  // still carry the copied look.
  copy.Click+=delegate{copied=value;copiedKind=kind;copiedColor=value.Material.Tint==null?natural:value.Material.Tint.Value;copiedEmissive=glow.Visibility==Visibility.Visible;paste.IsEnabled=true;};
  paste.Click+=delegate{ StyleChoice next=copied;
   // If the kinds differ and the copied style used the original color (no tint and no basis), the
   // source's natural color becomes an explicit tint. Without this, the target would show its own,
   // different natural color.
   if(copiedKind!=kind&&next.Material.Tint==null&&next.Material.Basis==null)next.Material.Tint=copiedColor;
   // The paste keeps the target's own tint when the target cannot be tinted, and its own glow
   // unless both objects emit light. It keeps its own mode unless both are light strands, and it
   // always keeps its own scale.
   if(!Catalog.CanTint(kind))next.Material.Tint=value.Material.Tint; if(!copiedEmissive||glow.Visibility!=Visibility.Visible)next.Glow=value.Glow; if(!Catalog.IsLightStrand(copiedKind)||!Catalog.IsLightStrand(kind))next.Mode=value.Mode; next.Scale=value.Scale;Load(kind,natural,next,glow.Visibility==Visibility.Visible);Notify();Commit();};
  actions.Children.Add(copy);actions.Children.Add(paste);
  StackPanel materialBody=new StackPanel();
  // Each slider's Parent is the row StackPanel created by Adjustment. The row is removed before
  // being added again, because a WPF element can have only one logical parent.
  foreach(Slider slider in new[]{light,brightness,contrast,saturation}){ UIElement row=(UIElement)slider.Parent; Children.Remove(row); materialBody.Children.Add(row);}
  materialDetails=new SettingsFoldout("material-"+this.layoutKey,AppLanguage.T("Цвет и свет"),"",materialBody,false);
  Children.Add(materialDetails);
  // The glow row and the mode row move into the light foldout in the same way.
  StackPanel lightBody=new StackPanel(); UIElement glowRow=(UIElement)glow.Parent; Children.Remove(glowRow);lightBody.Children.Add(glowRow);Children.Remove(modeRow);lightBody.Children.Add(modeRow);
  lightDetails=new SettingsFoldout("lamps-"+this.layoutKey,AppLanguage.T("Свечение"),"",lightBody,false);
  Children.Add(lightDetails);
  // The final order is color, size row, material foldout, light foldout and then the copy and
  // paste buttons.
  Children.Add(actions);
 }
 Slider Adjustment(string name,double min,double initial){
  StackPanel row=new StackPanel{Margin=new Thickness(0,12,0,0)};
  Grid header=new Grid{Margin=new Thickness(0,0,0,2)}; header.ColumnDefinitions.Add(new ColumnDefinition());header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto}); header.Children.Add(new TextBlock{Text=name,VerticalAlignment=VerticalAlignment.Center});
  var label=new TextBlock{Width=43,TextAlignment=TextAlignment.Right,VerticalAlignment=VerticalAlignment.Center,Text=initial+"%"}; Grid.SetColumn(label,1);header.Children.Add(label);row.Children.Add(header);
  // Commit is wired to mouse release, lost capture, key up and lost focus, so a single drag can
  // commit more than once.
  var slider=new Slider{Minimum=min,Maximum=100,Value=initial,IsMoveToPointEnabled=true,SmallChange=1,LargeChange=10}; AutomationProperties.SetName(slider,name); slider.ValueChanged+=delegate{ label.Text=Math.Round(slider.Value)+"%"; if(!loading)ReadLevels();}; slider.LostMouseCapture+=delegate{Commit();};slider.PreviewMouseLeftButtonUp+=delegate{Commit();};slider.KeyUp+=delegate{Commit();};slider.LostKeyboardFocus+=delegate{Commit();}; row.Children.Add(slider);
  Children.Add(row);
  return slider;
 }
 /// <summary>
 /// The sliders hold percentages, so 25 becomes 0.25. All five levels are read together on any
 /// slider change.
 /// </summary>
 void ReadLevels(){value.Material.Light=light.Value/100;value.Material.Brightness=brightness.Value/100;value.Material.Contrast=contrast.Value/100;value.Material.Saturation=saturation.Value/100;value.Glow=glow.Value/100;Notify();}
 public void Load(string shape,Color source,StyleChoice choice,bool emissive){
  // While loading is true, the slider and combo handlers skip ReadLevels, Notify and Commit. The
  // finally block clears the flag even if something throws.
  loading=true;try{
  lightDetails.Visibility=emissive?Visibility.Visible:Visibility.Collapsed;
  kind=shape;natural=source;value=choice;
  color.SetLabel(shape=="Tree"?AppLanguage.T("Цвет хвои"):AppLanguage.T("Цвет украшения"));
  // The !(x>0) test also catches NaN, so a zero, negative or NaN scale becomes 1.
  if(!(value.Scale>0))value.Scale=1;
  color.Visibility=Catalog.CanTint(shape)?Visibility.Visible:Visibility.Collapsed;
  // The size row appears only for toppers and "Base". A scale of 1.25 shows as "12.5", using the
  // current culture's decimal separator.
  sizeRow.Visibility=(Catalog.IsTopper(shape)||shape=="Base")?Visibility.Visible:Visibility.Collapsed;sizeValue.Text=(value.Scale*10).ToString("0.0",System.Globalization.CultureInfo.CurrentCulture);
  light.Value=value.Material.Light*100;brightness.Value=value.Material.Brightness*100;contrast.Value=value.Material.Contrast*100;saturation.Value=value.Material.Saturation*100;glow.Value=value.Glow*100;
  ((FrameworkElement)glow.Parent).Visibility=emissive?Visibility.Visible:Visibility.Collapsed;glow.Visibility=emissive?Visibility.Visible:Visibility.Collapsed;
  // If the normalized mode is not in Ids, IndexOf returns -1 and the selection is cleared.
  modeRow.Visibility=Catalog.IsLightStrand(shape)?Visibility.Visible:Visibility.Collapsed;mode.SelectedIndex=Array.IndexOf(GarlandModes.Ids,GarlandModes.Normalize(shape,value.Mode));
  // The picker shows the explicit tint if there is one, then the basis tint, and otherwise null
  // next to the natural color.
  color.Load(value.Material.Tint!=null?value.Material.Tint:(value.Material.Basis!=null?value.Material.Basis.Value.Tint:(Color?)null),natural);
 } finally{loading=false;}
 }
 /// <summary>
 /// The result is clamped to 0.1–4 and rounded to two decimals. For example, 3.98+0.05 becomes 4,
 /// and 0.12−0.05 becomes 0.1.
 /// </summary>
 void ChangeSize(double step){value.Scale=Math.Round(Math.Max(0.1,Math.Min(4,value.Scale+step)),2);sizeValue.Text=(value.Scale*10).ToString("0.0",System.Globalization.CultureInfo.CurrentCulture);Notify();Commit();}
 /// <summary>
 /// Both events are suppressed while loading and when there are no subscribers.
 /// </summary>
 void Notify(){if(!loading&&Changed!=null)Changed();}
 void Commit(){if(!loading&&Committed!=null)Committed();}
}
}
