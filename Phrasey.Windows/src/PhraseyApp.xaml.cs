/*
 * Builds the vocabulary window, where saved phrases are searched, listed, shown in detail, copied,
 * removed and restored, along with a static factory of frozen brushes and styled controls that the
 * window is built from. The window keeps a filtered list on the left and a detail panel on the
 * right. Every search keystroke goes through Refresh, and every selection change redraws the panel
 * through ShowEntry. Removing an entry refreshes the list and shows an undo strip whose button
 * saves the same entry back. The constructor looks up templates by key, so Initialize must merge
 * them into application resources before any window is built.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Phrasey.Core;

namespace Phrasey.Windows;

// ══ Vocabulary window ═════════════════════════════════════════════════
internal sealed class VocabularyWindow:Window
{
 /// <summary>
 /// The list holds the VocabularyEntry objects that Refresh assigns through ItemsSource, and
 /// stretched content lets the item template fill the column width.
 /// </summary>
 private readonly PhraseyApplication app;private readonly ListBox list=new(){BorderThickness=new(0),Background=UiFactory.Cream,Padding=new(10),HorizontalContentAlignment=HorizontalAlignment.Stretch};
 /// <summary>
 /// Rebuilt from nothing by every ShowEntry call.
 /// </summary>
 private readonly StackPanel detail=new(){Margin=new(28),MaxWidth=620,HorizontalAlignment=HorizontalAlignment.Left};
 private readonly TextBox search=new(){MinHeight=34,Padding=new(10,5,10,5),VerticalContentAlignment=VerticalAlignment.Center,FontSize=14};
 /// <summary>
 /// Stays collapsed until ShowUndo runs, and only a successful restore collapses it again, so it
 /// remains visible after later selections.
 /// </summary>
 private readonly Border undo=new(){Background=UiFactory.Selected,CornerRadius=new(8),Margin=new(20,0,20,12),Padding=new(12,6,12,6),Visibility=Visibility.Collapsed};
 internal VocabularyWindow(PhraseyApplication app)
 {
  this.app=app;UiFactory.Configure(this,"Phrasey — словарь",920);MinWidth=760;Height=620;MinHeight=460;
  DockPanel root=new();
  // The three columns are the back button at its own width, the title filling the middle, and the
  // search box fixed at 280.
  Grid top=new(){Margin=new(20,18,20,18)};top.ColumnDefinitions.Add(new(){Width=GridLength.Auto});top.ColumnDefinitions.Add(new());top.ColumnDefinitions.Add(new(){Width=new(280)});
  // Closes this window before asking the application to show the home screen.
  Button back=UiFactory.Icon("M11,3 L5,9 L11,15","Назад к настройкам",()=>{Close();app.ShowHome();});back.Margin=new(0,0,12,0);top.Children.Add(back);
  TextBlock title=UiFactory.Text("Мой словарь",22,null,true);title.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(title,1);top.Children.Add(title);
  StackPanel searchPanel=new();TextBlock searchLabel=UiFactory.Text("Поиск по словарю",12,UiFactory.Muted);searchLabel.Margin=new(0,0,0,5);searchPanel.Children.Add(searchLabel);search.ToolTip="Слово, перевод или контекст";AutomationProperties.SetName(search,"Поиск по словарю: слово, перевод или контекст");searchPanel.Children.Add(search);Grid.SetColumn(searchPanel,2);top.Children.Add(searchPanel);
  DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
  // Docked under the top bar and added before the body, so the body, as the DockPanel's last
  // child, fills the space that remains.
  DockPanel.SetDock(undo,Dock.Top);root.Children.Add(undo);
  // A 256-wide list column, a 1-wide divider column, and the detail panel taking the rest.
  Grid body=new();body.ColumnDefinitions.Add(new(){Width=new(256)});body.ColumnDefinitions.Add(new(){Width=new(1)});body.ColumnDefinitions.Add(new());
  // FindResource throws when a key is missing, which is why Initialize has to run before this
  // constructor.
  list.ItemTemplate=(DataTemplate)Application.Current.FindResource("Phrasey.VocabularyEntry");list.ItemContainerStyle=(Style)Application.Current.FindResource("Phrasey.VocabularyItem");ScrollViewer.SetHorizontalScrollBarVisibility(list,ScrollBarVisibility.Disabled);ScrollViewer.SetVerticalScrollBarVisibility(list,ScrollBarVisibility.Auto);AutomationProperties.SetName(list,"Сохранённые фразы");body.Children.Add(list);
  Border divider=new(){Background=UiFactory.Line};Grid.SetColumn(divider,1);body.Children.Add(divider);
  ScrollViewer detailPanel=new(){Content=detail,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,HorizontalContentAlignment=HorizontalAlignment.Stretch,Background=UiFactory.Canvas};Grid.SetColumn(detailPanel,2);body.Children.Add(detailPanel);root.Children.Add(body);Content=root;
  // Replacing ItemsSource in Refresh also raises SelectionChanged, so ShowEntry can run more than
  // once for one refresh.
  search.TextChanged+=(_,_)=>Refresh();list.SelectionChanged+=(_,_)=>ShowEntry(list.SelectedItem as VocabularyEntry);
  // PreviewKeyDown on the window sees Ctrl+F before the focused child does, and the exact modifier
  // check means Ctrl+Shift+F is ignored.
  PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F&&Keyboard.Modifiers==ModifierKeys.Control){search.Focus();e.Handled=true;}};
  Refresh();
 }
 /// <summary>
 /// Refreshing remembers the selected Id, refilters, then reselects that entry if it still matches,
 /// otherwise the first item, otherwise nothing. For example, if entry 7 is selected and a search
 /// excludes it, the first match becomes selected.
 /// </summary>
 internal void Refresh()
 {
  var selectedId=(list.SelectedItem as VocabularyEntry)?.Id;
  // ToArray takes a snapshot, so later changes to Entries appear only on the next Refresh.
  list.ItemsSource=app.Vocabulary.Entries.Where(x=>x.Matches(search.Text.Trim())).ToArray();
  // ShowEntry is called explicitly because the selected item may be unchanged while its contents
  // or the load error have changed.
  list.SelectedItem=list.Items.Cast<VocabularyEntry>().FirstOrDefault(x=>selectedId==x.Id)??list.Items.Cast<VocabularyEntry>().FirstOrDefault();ShowEntry(list.SelectedItem as VocabularyEntry);
 }
 private void ShowEntry(VocabularyEntry? value)
 {
  detail.Children.Clear();
  // A load error replaces the whole panel, whatever entry is selected.
  if(app.Vocabulary.LoadError!=null){detail.Children.Add(UiFactory.Text(app.Vocabulary.LoadError,14,UiFactory.Warning));return;}
  // When nothing is selected, a non-blank trimmed search means no match was found, and a blank one
  // means the vocabulary is empty.
  if(value==null){Image mascot=UiFactory.Mascot(80);mascot.HorizontalAlignment=HorizontalAlignment.Left;mascot.Margin=new(0,16,0,16);detail.Children.Add(mascot);detail.Children.Add(UiFactory.Text(search.Text.Trim().Length>0?"Ничего не нашлось":"Твои слова и фразы",22,null,true));TextBlock empty=UiFactory.Text(search.Text.Trim().Length>0?"Попробуй другое слово или перевод.":"Сохрани фразу закладкой в окне перевода. Здесь останутся перевод и контекст.",14,UiFactory.Muted);empty.Margin=new(0,10,0,0);detail.Children.Add(empty);return;}
  // The code "und" in any case is shown as AUTO, so a source of "und" with a target of "ru" reads
  // "AUTO → RU", while "en" reads "EN → RU".
  TextBlock direction=UiFactory.Text((value.SourceLanguage.Equals("und",StringComparison.OrdinalIgnoreCase)?"AUTO":value.SourceLanguage.ToUpperInvariant())+" → "+value.TargetLanguage.ToUpperInvariant(),12,UiFactory.Muted);direction.Margin=new(0,0,0,10);detail.Children.Add(direction);
  detail.Children.Add(UiFactory.Text(value.Source,22,null,true));
  TextBlock translation=UiFactory.Text(value.Translation,22,UiFactory.Green);translation.Margin=new(0,8,0,0);detail.Children.Add(translation);
  // Clipboard.SetText can throw while another process holds the clipboard. Remove deletes by Id
  // and refreshes, and the lambda keeps the entry object alive for the undo strip.
  WrapPanel actions=new(){Margin=new(0,18,0,0)};Button copy=UiFactory.Button("Скопировать",()=>{try{Clipboard.SetText(value.Translation);}catch{UiFactory.Error(this,"Буфер обмена сейчас занят. Попробуй ещё раз.");}},false);copy.Margin=new(0,0,8,0);AutomationProperties.SetName(copy,"Скопировать перевод");actions.Children.Add(copy);Button remove=UiFactory.QuietButton("Удалить",()=>{try{app.Vocabulary.Remove(value.Id);Refresh();ShowUndo(value);}catch(Exception ex){UiFactory.Error(this,ex.Message);}});remove.Foreground=UiFactory.Muted;AutomationProperties.SetName(remove,"Удалить из словаря");actions.Children.Add(remove);detail.Children.Add(actions);
  if(!string.IsNullOrWhiteSpace(value.Context)){AddHeading("Контекст");detail.Children.Add(UiFactory.Group(UiFactory.Text(value.Context,14),12));}
  if(!string.IsNullOrWhiteSpace(value.Meaning)){AddHeading("Что это значит?");detail.Children.Add(UiFactory.Text(value.Meaning,14));}
  // The heading is added once, and only when there is at least one example.
  if(value.Examples.Length>0)AddHeading("Примеры");
  foreach(UsageExample example in value.Examples){StackPanel row=new(){Margin=new(0,0,0,14)};row.Children.Add(UiFactory.Text(example.Sentence,14));TextBlock line=UiFactory.Text(example.Translation,14,UiFactory.Muted);line.Margin=new(0,4,0,0);row.Children.Add(line);detail.Children.Add(row);}
 }
 /// <summary>
 /// The larger top margin separates each section from the content above it.
 /// </summary>
 private void AddHeading(string value){TextBlock block=UiFactory.Text(value,12,UiFactory.Muted);block.Margin=new(0,24,0,8);detail.Children.Add(block);}
 private void ShowUndo(VocabularyEntry value)
 {
  // Restore saves the captured entry, hides the strip, and refreshes, so the entry reappears only
  // if it matches the current search. If the save fails, the strip stays visible.
  DockPanel row=new(){LastChildFill=true};Button restore=UiFactory.QuietButton("Вернуть",()=>{try{app.Vocabulary.Save(value);undo.Visibility=Visibility.Collapsed;Refresh();}catch(Exception ex){UiFactory.Error(this,ex.Message);}});DockPanel.SetDock(restore,Dock.Right);row.Children.Add(restore);
  // The Polite live setting lets screen readers announce the deletion without interrupting other
  // speech.
  TextBlock message=UiFactory.Text("Фраза удалена",14);message.VerticalAlignment=VerticalAlignment.Center;AutomationProperties.SetLiveSetting(message,AutomationLiveSetting.Polite);row.Children.Add(message);
  undo.Child=row;undo.Visibility=Visibility.Visible;
 }
}
// ══ UI factory ════════════════════════════════════════════════════════
internal static class UiFactory
{
 /// <summary>
 /// Frozen brushes are immutable, so every window can share these instances.
 /// </summary>
 internal static readonly Brush Cream=Make("#FBF6EC"),Selected=Make("#EFE3CC"),Muted=Make("#6B6358"),Line=Make("#E4DACB"),Canvas=Make("#FFFDF8"),Warning=Make("#B3261E"),Green=Make("#2E7D4F"),Surface=Make("#FFFFFF");
 private static Brush Make(string color){SolidColorBrush brush=new((Color)ColorConverter.ConvertFromString(color));brush.Freeze();return brush;}
 // The shared templates are merged into the application's resources, where windows find them.
 internal static void Initialize()=>Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("/Phrasey;component/src/PhraseyApp.xaml",UriKind.Relative)});
 internal static void Configure(Window window,string title,double width){window.Title=title;window.Width=width;window.Background=Canvas;window.FontFamily=new FontFamily("Segoe UI");window.WindowStartupLocation=WindowStartupLocation.CenterScreen;window.UseLayoutRounding=true;}
 /// <summary>
 /// A null brush leaves the foreground inherited from the parent.
 /// </summary>
 internal static TextBlock Text(string value,double size,Brush brush=null,bool semibold=false){TextBlock block=new(){Text=value,FontSize=size,TextWrapping=TextWrapping.Wrap,FontWeight=semibold?FontWeights.SemiBold:FontWeights.Normal};if(brush!=null)block.Foreground=brush;return block;}
 /// <summary>
 /// The path data uses WPF's geometry mini-language, and the name serves as both the tooltip and
 /// the automation name, giving the icon-only button an accessible label.
 /// </summary>
 internal static Button Icon(string pathData,string name,Action action){Button button=new(){Content=new System.Windows.Shapes.Path{Data=Geometry.Parse(pathData),Stroke=Muted,StrokeThickness=1.6,Width=18,Height=20},Width=34,Height=34,Background=Brushes.Transparent,BorderThickness=new(0),ToolTip=name,Cursor=Cursors.Hand};AutomationProperties.SetName(button,name);button.Click+=(_,_)=>action();return button;}
 internal static Button Button(string text,Action action,bool primary){Button button=new(){Content=text,FontSize=14,Padding=new(16,7,16,7),Background=primary?Green:Surface,Foreground=primary?Brushes.White:Brushes.Black,BorderBrush=primary?Green:Line,Cursor=Cursors.Hand};button.Click+=(_,_)=>action();return button;}
 /// <summary>
 /// Starts from the secondary style of Button, then removes the background and border and switches
 /// to green text.
 /// </summary>
 internal static Button QuietButton(string text,Action action){Button button=Button(text,action,false);button.Background=Brushes.Transparent;button.BorderThickness=new(0);button.Foreground=Green;button.Padding=new(8,6,8,6);return button;}
 internal static Border Group(UIElement child,double padding)=>new(){Child=child,Padding=new(padding),Background=Cream,BorderBrush=Line,BorderThickness=new(1),CornerRadius=new(8)};
 // There is no art yet: the mascot is a blank placeholder that keeps its place in the layout.
 internal static Image Mascot(double size)=>new(){Width=size,Height=size};
 internal static Border Divider(double margin)=>new(){Height=1,Background=Line,Margin=new(0,margin,0,margin)};
 /// <summary>
 /// The message box is owned by the window only while that window is visible; otherwise it is shown
 /// without an owner.
 /// </summary>
 internal static void Error(Window owner,string message){if(owner is{IsVisible:true})MessageBox.Show(owner,message,"Phrasey",MessageBoxButton.OK,MessageBoxImage.Warning);else MessageBox.Show(message,"Phrasey",MessageBoxButton.OK,MessageBoxImage.Warning);}
}
