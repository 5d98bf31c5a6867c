/*
 * Turns market network outcomes into user-facing decisions and UI pieces, and defines the data
 * shapes that market responses are read into. MarketConnectionPolicy decides whether a request
 * counts as an anonymous catalog fetch and whether a failure is worth retrying. It also maps each
 * failure to an English or Russian message and appends a one-line diagnostic record beside the
 * session file. MarketHeartButton builds a self-styled favourites button, and the small sealed
 * classes at the end only carry fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DesktopFir {
internal static class MarketConnectionPolicy {
 /// <summary>
 /// True only when there is no body, no authorization, and the path is exactly "/v1/catalog" or
 /// starts with "/v1/catalog?". For example, "/v1/catalog?page=2" matches but "/v1/catalogs" does
 /// not, because the prefix check includes the question mark.
 /// </summary>
 internal static bool GuestCatalog(string path,bool hasBody,bool authorized){ return !hasBody&&!authorized&&(path=="/v1/catalog"||path.StartsWith("/v1/catalog?",StringComparison.Ordinal)); }
 /// <summary>
 /// Only gateway-style statuses 502, 503 and 504 count as temporary, so a plain 500 or any 4xx does
 /// not. For WebException, only the listed connection and name-resolution statuses qualify. Null or
 /// any other exception type yields false.
 /// </summary>
 internal static bool Temporary(Exception error){ MarketServiceException service=error as MarketServiceException; if(service!=null)return service.HttpStatus==502||service.HttpStatus==503||service.HttpStatus==504; WebException web=error as WebException; return web!=null&&(web.Status==WebExceptionStatus.Timeout||web.Status==WebExceptionStatus.ConnectFailure||web.Status==WebExceptionStatus.ReceiveFailure||web.Status==WebExceptionStatus.SendFailure||web.Status==WebExceptionStatus.ConnectionClosed||web.Status==WebExceptionStatus.KeepAliveFailure||web.Status==WebExceptionStatus.NameResolutionFailure||web.Status==WebExceptionStatus.ProxyNameResolutionFailure); }
 /// <summary>
 /// Check order matters: the "invalid_cursor" code wins over any status, then 401, 429, anything
 /// 500 or above, then any other positive status. A MarketServiceException with status 0 and
 /// another code falls through to the final generic message. WebException only distinguishes
 /// Timeout from every other transport status.
 /// </summary>
 internal static string Message(Exception error){ bool english=AppLanguage.IsEnglish; MarketServiceException service=error as MarketServiceException; if(service!=null){ if(service.Code=="invalid_cursor")return english?"The search page expired. Click Find to start again.":"Страница поиска устарела. Нажмите «Найти», чтобы начать заново."; if(service.HttpStatus==401)return english?"Your market session expired. Sign in again or search as a guest.":"Сеанс рынка истёк. Войдите снова или повторите поиск как гость."; if(service.HttpStatus==429)return english?"Too many market requests. Wait a minute and click Find.":"Слишком много запросов к рынку. Подождите минуту и нажмите «Найти»."; if(service.HttpStatus>=500)return english?"The market server is temporarily unavailable (HTTP "+service.HttpStatus+"). Click Find to retry.":"Сервер рынка временно недоступен (HTTP " + service.HttpStatus + "). Нажмите «Найти» ещё раз."; if(service.HttpStatus>0)return english?"The market rejected the search (HTTP "+service.HttpStatus+"). Reset filters and click Find.":"Рынок отклонил поиск (HTTP " + service.HttpStatus + "). Сбросьте фильтры и нажмите «Найти»."; } WebException web=error as WebException; if(web!=null)return web.Status==WebExceptionStatus.Timeout?(english?"The market did not respond in time. Click Find to retry.":"Рынок не ответил вовремя. Нажмите «Найти» ещё раз."):(english?"Could not connect to the market. Check your internet connection and click Find.":"Не удалось подключиться к рынку. Проверьте интернет и нажмите «Найти»."); return english?"Could not read the market response. Click Find to retry.":"Не удалось прочитать ответ рынка. Нажмите «Найти» ещё раз."; }
 /// <summary>
 /// Serializes the size check, truncation and append across threads so lines from concurrent
 /// failures do not interleave.
 /// </summary>
 private static readonly object Gate=new object();
 /// <summary>
 /// Writes market-network.log in the session file's directory, creating that directory first. Once
 /// the log exceeds 32768 bytes it is emptied before the new line is added, so it stays roughly
 /// bounded. Status is 0 and transport is "none" when the error is not of that type, and negative
 /// elapsed values are clamped to 0. The listed I/O, permission and argument exceptions are
 /// swallowed, so a logging failure does not reach the caller.
 /// </summary>
 internal static void Record(string sessionPath,Exception error,long elapsed){ if(string.IsNullOrEmpty(sessionPath))return; try{ string directory=Path.GetDirectoryName(sessionPath); if(string.IsNullOrEmpty(directory))return; Directory.CreateDirectory(directory); string path=Path.Combine(directory,"market-network.log"); lock(Gate){ if(File.Exists(path)&&new FileInfo(path).Length>32768)File.WriteAllText(path,"",Encoding.UTF8); MarketServiceException service=error as MarketServiceException; WebException web=error as WebException; string line=DateTime.UtcNow.ToString("o")+" version="+typeof(MarketAccountClient).Assembly.GetName().Version+" operation=guest_catalog status="+(service==null?"0":service.HttpStatus.ToString(System.Globalization.CultureInfo.InvariantCulture))+" transport="+(web==null?"none":web.Status.ToString())+" elapsed_ms="+Math.Max(0,elapsed).ToString(System.Globalization.CultureInfo.InvariantCulture)+Environment.NewLine; File.AppendAllText(path,line,Encoding.UTF8); } } catch(IOException){} catch(UnauthorizedAccessException){} catch(System.Security.SecurityException){} catch(ArgumentException){} catch(NotSupportedException){} }
}
internal static class MarketHeartButton {
 /// <summary>
 /// A custom template replaces the default button chrome: a rounded Border whose colours are
 /// template-bound to the button, with the content centred inside. The Border is named "Border" so
 /// the focus trigger can set an accent outline on it, while hovering dims the whole button to 0.72
 /// opacity. The accessible name follows the current language.
 /// </summary>
 internal static Button Create(){ Button button=new Button{Content="♡",Cursor=Cursors.Hand,FocusVisualStyle=null,Width=42,Height=38,MinWidth=42,MinHeight=38,Padding=new Thickness(0),FontSize=26,FontFamily=new FontFamily("Segoe UI Symbol"),Background=Brushes.Transparent,BorderBrush=Brushes.Transparent,BorderThickness=new Thickness(0),HorizontalContentAlignment=HorizontalAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center};FrameworkElementFactory border=new FrameworkElementFactory(typeof(Border),"Border");border.SetValue(Border.CornerRadiusProperty,new CornerRadius(19));border.SetValue(Border.BackgroundProperty,new TemplateBindingExtension(Button.BackgroundProperty));border.SetValue(Border.BorderBrushProperty,new TemplateBindingExtension(Button.BorderBrushProperty));border.SetValue(Border.BorderThicknessProperty,new TemplateBindingExtension(Button.BorderThicknessProperty));FrameworkElementFactory presenter=new FrameworkElementFactory(typeof(ContentPresenter));presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);border.AppendChild(presenter);ControlTemplate template=new ControlTemplate(typeof(Button));template.VisualTree=border;Trigger over=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true};over.Setters.Add(new Setter(UIElement.OpacityProperty,0.72));template.Triggers.Add(over);Trigger focus=new Trigger{Property=UIElement.IsKeyboardFocusedProperty,Value=true};focus.Setters.Add(new Setter(Border.BorderBrushProperty,AppTheme.Brush("Accent"),"Border"));focus.Setters.Add(new Setter(Border.BorderThicknessProperty,new Thickness(1),"Border"));template.Triggers.Add(focus);button.Template=template;AutomationProperties.SetName(button,AppLanguage.IsEnglish?"Add to favourites":"В избранное");return button; }
}
internal sealed class MarketNetworkItem { internal string Id,Title,Author,AuthorId,TreeColor,Background;internal int Ornaments,Garlands;internal string[] Colors;internal int Likes;internal bool HasThumbnail,Hearted,Own; }
/// <summary>
/// Items is readonly and created with the page, so callers fill the existing list rather than
/// assign a new one. The same holds for MarketNetworkTreesPage.
/// </summary>
internal sealed class MarketNetworkPage { internal string Next;internal readonly List<MarketNetworkItem> Items=new List<MarketNetworkItem>(); }
internal sealed class MarketNetworkTree { internal string Id,Title,Author,AuthorId;internal int Likes;internal bool Hearted,HasThumbnail,Own;internal PortableTreeDesign Design; }
internal sealed class MarketNetworkTreesPage { internal string Next;internal readonly List<MarketNetworkTree> Items=new List<MarketNetworkTree>(); }
internal sealed class MarketHeartResult { internal int Likes;internal bool Hearted; }
internal sealed class MarketPublicationBatch { internal string[] Ids;internal bool Published; }
}
