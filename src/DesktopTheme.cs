/*
 * Loads the Fluent dark theme and the app's own dictionary, then fills ten brush keys with fixed
 * dark colors. While Windows high contrast is on, it uses system brushes instead, and it refills
 * the keys whenever that setting changes.
 */
using System.Windows;
using System.Windows.Media;
namespace NorvaNo;
static class DesktopTheme{
 public static void Install(Application app){
  app.Resources.MergedDictionaries.Add(new(){Source=new("pack://application:,,,/PresentationFramework.Fluent;component/Themes/Fluent.Dark.xaml")});
  // Merged after the Fluent dictionary, so its entries win where keys overlap.
  app.Resources.MergedDictionaries.Add(new(){Source=new("pack://application:,,,/WallRove;component/DesktopTheme.xaml")});
  ApplyContrast(app);
  SystemParameters.StaticPropertyChanged+=(_,e)=>{if(e.PropertyName=="HighContrast")ApplyContrast(app);};
 }
 static void ApplyContrast(Application app)
 {
  foreach(var (key,value) in new Dictionary<string,string>{["Canvas"]="#14151D",["Sidebar"]="#191A24",["Surface"]="#20212D",["Stroke"]="#343644",["Muted"]="#B6B7CA",["Text"]="#F3F3FA",["Accent"]="#C5B5FF",["AccentInk"]="#21163D",["Selected"]="#353047",["Error"]="#FF969D"})
  {
   // These brushes are set directly on app.Resources, so they take precedence over both merged
   // dictionaries.
   app.Resources[key]=SystemParameters.HighContrast
    ? Resolve(key)
    : new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
  }
 }
 static Brush Resolve(string key)
 {
  if(key=="Text"||key=="Muted"||key=="Error")return SystemColors.WindowTextBrush;
  if(key=="Accent"||key=="Selected")return SystemColors.HighlightBrush;
  if(key=="AccentInk")return SystemColors.HighlightTextBrush;
  if(key=="Stroke")return SystemColors.WindowTextBrush;
  // Canvas, Sidebar and Surface fall through to the window background brush.
  return SystemColors.WindowBrush;
 }
}
