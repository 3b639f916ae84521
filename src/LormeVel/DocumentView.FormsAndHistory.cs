/*
 * Lets the user edit a designed form field in a modal dialog while a live overlay shows the
 * pending field, draws designed fields on the page overlays, and keeps an undo/redo history plus
 * saved-state tracking for markups, page rotations and filled form values. While the dialog is
 * open, EditFormField sets _liveIndex and _liveMark so RedrawOverlays shows the unsaved field, and
 * its finally block clears them. Edits call RememberEdit before changing state, and
 * StepEditHistory swaps in a stored snapshot. MarkProjectSaved stores the copies and counters that
 * the dirty checks compare against, and FillForm_Click switches inline form filling, which exists
 * exactly while _formFields is non-null.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Windows;using System.Windows.Controls;using System.Windows.Input;using LormeVel.Core;
namespace LormeVel;public partial class DocumentView:UserControl{
/// <summary>
/// Returns the edited markup, or null if the user cancels, lacks design rights or is stopped by a
/// name conflict.
/// </summary>
LormeVel.Core.PdfMarkup EditFormField(LormeVel.Core.PdfMarkup mark,int liveIndex){
 // Without design rights, only an information dialog is shown and nothing is edited.
 if(!CanDesignForms){DesignDialog.Show(Host,"Formularfelder erstellen und ändern ist in Pro verfügbar.","Formular-Designer",MessageBoxButton.OK,MessageBoxImage.Information,MessageBoxResult.OK,"Statisch exportieren");return null;}
LormeVel.Core.PdfMarkup result=null;
var dialog=new Window{Owner=Host,Title=L.T("Formularfeld"),Width=420,SizeToContent=SizeToContent.Height};
// SizeToContent grows the window with its body, so this cap plus the ScrollViewer below keeps long
// choice lists reachable on small screens.
dialog.MaxHeight=SystemParameters.WorkArea.Height*.88;
dialog.ResizeMode=ResizeMode.NoResize;
dialog.WindowStartupLocation=WindowStartupLocation.CenterOwner;
dialog.ShowInTaskbar=false;
dialog.SetResourceReference(BackgroundProperty,"Panel");dialog.SetResourceReference(ForegroundProperty,"Ink");
var body=new StackPanel{Margin=new Thickness(20)};
var name=new TextBox{Text=mark.Text,MaxLength=120};
void Add(string text,UIElement control){body.Children.Add(new TextBlock{Text=text,Margin=new Thickness(0,8,0,2),FontSize=11});body.Children.Add(control);}
Add(L.T(mark.Kind==MarkupKind.FormRadio?"Gruppenname":"Feldname"),name);
var option=new TextBox{Text=mark.FormOption,MaxLength=80};
var value=new TextBox{Text=mark.FormValue,MaxLength=4000,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=58};
var labelInput=new TextBox{Text=mark.FormLabel??"",MaxLength=200};
var choices=new TextBox{Text=mark.FormChoices,AcceptsReturn=true,MinHeight=80,MaxLength=12000,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
var selected=new CheckBox{Content=L.T("Standardmäßig ausgewählt"),IsChecked=mark.FormSelected,Margin=new Thickness(0,8,0,0)};
var required=new CheckBox{Content=L.T("Pflichtfeld"),IsChecked=mark.FormRequired,Margin=new Thickness(0,8,0,0)};
var multiline=new CheckBox{Content=L.T("Mehrzeilig"),IsChecked=mark.FormMultiline,Margin=new Thickness(0,8,0,0)};
// The size is shown in the current culture so that the CurrentCulture parse in ok_Click and the
// timer reads it back the same way.
var size=new TextBox{Text=mark.FontSize.ToString(System.Globalization.CultureInfo.CurrentCulture)};
// The selected index is cast back to MarkupAlignment in ok_Click and probe, so the item order must
// match the enum's numeric order.
var alignment=new ComboBox{ItemsSource=new[]{"Linksbündig","Mittig","Rechtsbündig"}.Select(L.T).ToArray(),SelectedIndex=(int)mark.Alignment};
// Only controls that fit the kind are shown, but all of them are passed to WithContent; hidden
// controls still hold the mark's own values.
if(mark.Kind==MarkupKind.FormText){Add(L.T("Standardwert"),value);body.Children.Add(multiline);Add(L.T("Schriftgröße (pt)"),NumberField.Wrap(size,4,144,1,null));Add(L.T("Ausrichtung"),alignment);}
else if(PdfFormDesigner.IsChoice(mark.Kind)){Add(L.T("Auswahlmöglichkeiten (eine pro Zeile)"),choices);Add(L.T("Standardwert (eine Option)"),value);Add(L.T("Schriftgröße (pt)"),NumberField.Wrap(size,4,144,1,null));if(mark.Kind==MarkupKind.FormCombo)Add(L.T("Ausrichtung"),alignment);}
else{Add(L.T("Beschriftung (optional)"),labelInput);Add(L.T("Schriftgröße (pt)"),NumberField.Wrap(size,4,144,1,null));if(mark.Kind==MarkupKind.FormRadio)Add(L.T("Auswahlwert (eindeutig innerhalb der Gruppe)"),option);body.Children.Add(selected);}
body.Children.Add(required);
var error=new TextBlock{Foreground=System.Windows.Media.Brushes.IndianRed,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};
body.Children.Add(error);
var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(20,0,20,16)};
var cancel=new Button{Content=L.T("Abbrechen"),IsCancel=true,Margin=new Thickness(0,0,8,0)};
var ok=new Button{Content=L.T("Übernehmen"),IsDefault=true,Style=(Style)FindResource("PrimaryButton")};
actions.Children.Add(cancel);actions.Children.Add(ok);
var shell=new DockPanel();DockPanel.SetDock(actions,Dock.Bottom);shell.Children.Add(actions);shell.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});dialog.Content=shell;
void ok_Click(object s,RoutedEventArgs ev){
 // Same 4–144 pt range as the NumberField bounds and the live timer; the dialog stays open while
 // the size is invalid.
 error.Text="";double pt;if(!double.TryParse(size.Text.Trim(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out pt)||pt<4||pt>144){error.Text=L.T("Schriftgröße muss zwischen 4 und 144 pt liegen.");return;}
 result=PdfFormDesigner.WithContent(mark,name.Text,labelInput.Text,selected.IsChecked==true,required.IsChecked==true,pt,(MarkupAlignment)alignment.SelectedIndex,mark.FormExport,option.Text,value.Text,multiline.IsChecked==true,choices.Text);
 // The new mark is normalized as the second entry beside the original at index 0, and only the
 // normalized copy is kept.
 result=PdfFormRename.NormalizeStructure(new[]{mark, result}, 0)[1];
 // A result equal to the original changes nothing, so no name conflicts need checking.
 if(result==mark){dialog.DialogResult=true;return;}
 int conflict=-1;
 // Stops at the first other editable field whose name clashes under TryNamesCompatible; the field
 // being edited is skipped by its live index.
 for(int i=0;i<_marks.Count;i++){if(i!=liveIndex&&PdfFormDesigner.EditableField(_marks[i])&&!TryNamesCompatible(_marks,i,result)){conflict=i;break;}}
 if(conflict<0){dialog.DialogResult=true;return;}
 // Preview judges the field as the dialog left it.
 var edited=_marks.ToArray();edited[liveIndex]=result;
 // The clash is resolved against the array as it would look after the edit, with the conflicting
 // index passed on.
 var rename=PdfFormRename.Preview(edited,liveIndex,result.Text,result.FormLabel,result.FormExport,result.FormOption,conflict);
 // If the two fields cannot be merged, the error is shown and the dialog stays open for another
 // name.
 if(!rename.Merged){error.Text=L.T("Feldname existiert bereits.");return;}
 // Declining the warnings clears result and returns without closing, so the user can change the
 // field and press Apply again.
 if(rename.Warnings.Length>0){var choice=DesignDialog.Show(null,string.Join(Environment.NewLine,rename.Warnings.Select(L.T)),L.T("AcroForm-Struktur prüfen"),MessageBoxButton.OKCancel,MessageBoxImage.Warning,MessageBoxResult.OK,L.T("Struktur prüfen"));if(choice!=MessageBoxResult.OK){result=null;return;}}
 result=rename.Mark;dialog.DialogResult=true;
}
// Builds the field as ok_Click does but skips normalization and conflict checks; it is used only
// for the live preview.
LormeVel.Core.PdfMarkup probe(double pt)=>PdfFormDesigner.WithContent(mark,name.Text,labelInput.Text,selected.IsChecked==true,required.IsChecked==true,pt,(MarkupAlignment)alignment.SelectedIndex,mark.FormExport,option.Text,value.Text,multiline.IsChecked==true,choices.Text);
var liveTimer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(70)};
liveTimer.Tick+=(s,ev)=>{
 // Every 70 ms the preview is rebuilt; an unreadable or out-of-range size falls back to the
 // unedited mark.
 double pt; _liveMark=double.TryParse(size.Text.Trim(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out pt)&&pt>=4&&pt<=144?probe(pt):mark;
 RedrawOverlays();
 // Keeps the dialog above the document while it is active and drops Topmost when another window
 // takes focus; the deferred set runs after the current tick.
 if(!dialog.IsActive)dialog.Topmost=false;else _=Dispatcher.InvokeAsync(()=>dialog.Topmost=true);
};
ok.Click+=ok_Click;
// Live state is set before ShowDialog so the overlay already shows this field when the dialog
// opens.
_liveIndex=liveIndex;_liveMark=mark;RedrawOverlays();
liveTimer.Start();
dialog.Loaded+=(s,e)=>name.Focus();
// ShowDialog blocks until close; the finally block stops the timer and clears the live preview
// even if the dialog throws.
try{return dialog.ShowDialog()==true?result:null;}finally{liveTimer.Stop();_liveIndex=-1;_liveMark=null;RedrawOverlays();}
}
/// <summary>
/// x, y, w and h are fractions of the page container; a field with zero or negative pixel size is
/// not drawn.
/// </summary>
void DrawDesignedField(PageSlot slot,LormeVel.Core.PdfMarkup m,double x,double y,double w,double h){
 double cw=w*slot.Container.Width,ch=h*slot.Container.Height;if(cw<=0||ch<=0)return;
 // For check boxes and radios the box can be narrower than the field, leaving room for the label
 // drawn at the end.
 double buttonWidth=PdfFormDesigner.ButtonWidth(m,cw,ch);
 // A radio gets a corner radius of half its smaller side, so a square radio draws as a circle.
 var field=new Border{Width=buttonWidth,Height=ch,Background=System.Windows.Media.Brushes.White,BorderBrush=System.Windows.Media.Brushes.DimGray,BorderThickness=new Thickness(Math.Max(.6,_displayZoom)),CornerRadius=m.Kind==MarkupKind.FormRadio?new CornerRadius(Math.Min(cw,ch)/2):new CornerRadius(0),ClipToBounds=true};
 // Value fields show their value, with an arrow for combos, at FontSize × 4/3 px per pt times
 // zoom; buttons show a check or dot glyph at 72% of the smaller side, never below 1 px.
 var content=new TextBlock{Text=PdfFormDesigner.IsValueField(m.Kind)?m.FormValue+(m.Kind==MarkupKind.FormCombo?"  ▾":""):m.FormSelected?(m.Kind==MarkupKind.FormRadio?"●":"✓"):"",Foreground=System.Windows.Media.Brushes.Black,FontSize=PdfFormDesigner.IsValueField(m.Kind)?m.FontSize*4.0/3.0*_displayZoom:Math.Max(1,Math.Min(buttonWidth,ch)*.72),TextWrapping=m.FormMultiline?TextWrapping.Wrap:TextWrapping.NoWrap,VerticalAlignment=m.FormMultiline?VerticalAlignment.Top:VerticalAlignment.Center,TextAlignment=PdfFormDesigner.IsValueField(m.Kind)?(m.Alignment==MarkupAlignment.Right?TextAlignment.Right:m.Alignment==MarkupAlignment.Center?TextAlignment.Center:TextAlignment.Left):TextAlignment.Center,Margin=new Thickness(1,0,1,0)};
 // A list field shows every choice, highlighting the one equal to its value.
 if(m.Kind==MarkupKind.FormList){var panel=new StackPanel();foreach(var c in PdfFormDesigner.Choices(m))panel.Children.Add(new TextBlock{Text=c,Foreground=System.Windows.Media.Brushes.Black,Background=c==m.FormValue?System.Windows.Media.Brushes.LightSteelBlue:System.Windows.Media.Brushes.Transparent,FontSize=m.FontSize*4.0/3.0*_displayZoom,Padding=new Thickness(2,0,0,0),TextTrimming=TextTrimming.CharacterEllipsis});field.Child=panel;}
 else field.Child=content;
 Canvas.SetLeft(field,x*slot.Container.Width);Canvas.SetTop(field,y*slot.Container.Height);slot.Overlay.Children.Add(field);
 // The label is drawn only if the field is wider than the box plus a 4 pt gap; at zoom 1, ps is
 // 1.333, so the gap is 5.33 px. LabelSize works in points, so sizes are divided by ps and the
 // result multiplied back.
 if(PdfFormDesigner.IsButton(m.Kind)&&!string.IsNullOrEmpty(m.FormLabel)&&cw>buttonWidth+4*(4.0/3.0)*_displayZoom){ double ps=4.0/3.0*_displayZoom;double labelSize=PdfFormDesigner.LabelSize(m,cw/ps,ch/ps)*ps;var label=new TextBlock{Text=m.FormLabel,Foreground=System.Windows.Media.Brushes.Black,FontFamily=new System.Windows.Media.FontFamily("Arial"),FontSize=labelSize,TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center};var clip=new Border{Width=cw-buttonWidth-4*ps,Height=ch,Child=label,ClipToBounds=true};Canvas.SetLeft(clip,x*slot.Container.Width+buttonWidth+4*ps);Canvas.SetTop(clip,y*slot.Container.Height);slot.Overlay.Children.Add(clip);}
}
/// <summary>
/// Only projects with a file path count. The branch counter is raised by every RememberEdit, so a
/// new edit shows as dirty even when the stack counts match the saved ones.
/// </summary>
bool ProjectHistoryDirty=>_projectFilePath!=null&&
 (_historyBranch!=_savedHistoryBranch||_history.UndoCount!=_savedUndoCount||_history.RedoCount!=_savedRedoCount);
bool EditsDirty=>!_marks.SequenceEqual(_savedMarks)||!SameRotations(_rotations,_savedRotations);
/// <summary>
/// Equal counts plus every key of a found in b with the same value is enough for the two maps to be
/// equal.
/// </summary>
static bool SameRotations(IReadOnlyDictionary<int,int> a,IReadOnlyDictionary<int,int> b)=>
 a.Count==b.Count&&a.All(x=>b.TryGetValue(x.Key,out var y)&&y==x.Value);
/// <summary>
/// Marks, rotations and form values are copied; the field and widget arrays are shared by
/// reference, which StepEditHistory relies on.
/// </summary>
EditSnapshot CaptureEdit()=>new EditSnapshot(_marks.ToArray(),new Dictionary<int,int>(_rotations),
 _formFields==null?null:new FormEditState(_formFields,_formWidgets,_formValues.ToArray()));
/// <summary>Records the pre-edit state.</summary>
void RememberEdit(){ _history.Record(CaptureEdit()); _historyBranch++; }
/// <summary>Marks the current state as saved. Undo/redo stacks remain.</summary>
void MarkProjectSaved(){
 _savedMarks=_marks.ToArray();
 _savedRotations=new Dictionary<int,int>(_rotations);
 // Outside form mode no saved values are kept; FormDirty then compares against _savedFormOriginal.
 _savedFormValues=FormMode?_formValues.ToArray():null;
 _savedFormOriginal=_formFields?.Select(f=>f.Value).ToArray();
 _savedHistoryBranch=_historyBranch;_savedUndoCount=_history.UndoCount;_savedRedoCount=_history.RedoCount;
}
/// <summary>
/// Only form values are persisted; fields and widgets are rebuilt from the PDF on restore.
/// </summary>
static ProjectEditState Persist(EditSnapshot snapshot)=>
 new(snapshot.Marks,snapshot.Rotations,snapshot.Form?.Values);
ProjectTimeline CaptureTimeline()=>new(
 _history.UndoStates().Select(Persist).ToArray(),
 _history.RedoStates().Select(Persist).ToArray());
void RestoreTimeline(ProjectManifest manifest,PdfFormSession.Field[] fields,PdfFormSession.Widget[] widgets){
 // Form values are reattached to a history entry only when their count matches the current field
 // count; otherwise that entry has no form state. Values are cloned so history entries share no
 // arrays with the manifest.
 if(manifest.History is{} timeline)
  _history.Restore(timeline.Undo.Select(s=>new EditSnapshot(s.Marks,s.Rotations,
       fields.Length==s.FormValues?.Length?new FormEditState(fields,widgets,(string[])s.FormValues!.Clone()):null)),
   timeline.Redo.Select(s=>new EditSnapshot(s.Marks,s.Rotations,
       fields.Length==s.FormValues?.Length?new FormEditState(fields,widgets,(string[])s.FormValues!.Clone()):null)));
 // Form mode is restored only if the manifest holds form values.
 if(manifest.FormValues is{} v){_formFields=fields;_formWidgets=widgets;_formValues=v.ToArray();}
}
void ClearEditHistory(){
 _history.Clear();_savedMarks=Array.Empty<LormeVel.Core.PdfMarkup>();_savedRotations.Clear();_savedFormValues=_savedFormOriginal=null;
 // All counters return to zero, so the cleared history counts as clean against the reset saved
 // state.
 _historyBranch=_savedHistoryBranch=0;_savedUndoCount=_savedRedoCount=0;
}
/// <summary>
/// Undo is blocked while busy, with a layout pending, during a gesture, or in any tool other than
/// Select.
/// </summary>
bool CanUndoEdit=>!_busy&&!_layoutPending&&!_gesture&&_tool==Tool.Select&&_history.CanUndo;
bool CanRedoEdit=>!_busy&&!_layoutPending&&!_gesture&&_tool==Tool.Select&&_history.CanRedo;
internal bool HandleHistoryShortcut(System.Windows.Input.KeyEventArgs e){
 // Only Ctrl+Z and Ctrl+Y without Alt are handled; Ctrl+Shift+Z also counts as redo.
 if((Keyboard.Modifiers&ModifierKeys.Control)==0||(Keyboard.Modifiers&ModifierKeys.Alt)!=0||(e.Key!=Key.Z&&e.Key!=Key.Y))return false;
 var f=Keyboard.FocusedElement;
 // Text boxes of the inline form are the only ones routed to document history.
 if(f is TextBox box&&!_formControls.Any(c=>c.Control==box))return false;   // other text boxes keep native undo
 if(Keyboard.FocusedElement is ListBoxItem)return false;
 StepEditHistory(e.Key==Key.Y||(Keyboard.Modifiers&ModifierKeys.Shift)!=0);
 e.Handled=true;return true;
}
void UndoEdit_Click(object sender,RoutedEventArgs e)=>StepEditHistory(false);
void RedoEdit_Click(object sender,RoutedEventArgs e)=>StepEditHistory(true);
/// <summary>
/// Hands the current state to the history and applies the snapshot it returns.
/// </summary>
void StepEditHistory(bool redo){
 if(redo?!CanRedoEdit:!CanUndoEdit)return;
 var current=CaptureEdit();var next=redo?_history.Redo(current):_history.Undo(current);
 // Only a change in rotations needs the preview re-rendered; marks and form values just need
 // overlays redrawn.
 bool view=!SameRotations(_rotations,next.Rotations);
 _marks.Clear();_marks.AddRange(next.Marks);
 _rotations.Clear();foreach(var kv in next.Rotations)_rotations.Add(kv.Key,kv.Value);
 // Selection and drag state are dropped because indices into the old marks may no longer be valid.
 _objectIndex=-1;_dragOriginal=null;ClearSnapGuides();_selectionRequest++;_selectedWords.Clear();_selectedText="";_selectedPage=-1;
 if(next.Form is {} form){
  // The same field array by reference means the existing controls can be refreshed; a different
  // array means they must be rebuilt.
  bool sameFields=_formFields==form.Fields;_formFields=form.Fields;_formWidgets=form.Widgets;_formValues=form.Values.ToArray();
  if(sameFields)SyncFormControls(null);else DrawInlineForms();
 } else if(FormMode){ ResetInlineForm(); }
 RedrawOverlays();if(view)RequestPreviewAsync();UpdateControls();
 SetStatus(redo?"Bearbeitung wiederhergestellt.":"Bearbeitung rückgängig gemacht.");
}
bool FormMode=>_formFields!=null;
/// <summary>
/// In form mode, values are compared with those saved in form mode, else with the loaded values.
/// Outside it, a save whose form values differ from the originals still counts as dirty.
/// </summary>
bool FormDirty=>FormMode?!(_savedFormValues??_formFields.Select(f=>f.Value).ToArray()).SequenceEqual(_formValues):_savedFormValues!=null&&_savedFormOriginal!=null&&!_savedFormValues.SequenceEqual(_savedFormOriginal,StringComparer.Ordinal);
void FillForm_Click(object sender,RoutedEventArgs e){
 if(_busy||_tool!=Tool.Select||_previewPath==null)return;
 if(FormMode){
  if(FormDirty&&DesignDialog.Show(Host,"Nicht gespeicherte Formularwerte verwerfen?","Formular",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No,"Verwerfen")!=MessageBoxResult.Yes)return;
  // Leaving with changed values is recorded first, so leaving form mode can be undone.
  if(!_formFields.Select(f=>f.Value).SequenceEqual(_formValues))RememberEdit();
  ResetInlineForm();UpdateControls();SetStatus(L.T("Formularmodus beendet."));return;
 }
 // Form mode starts only with no pending edits, layout or unsaved changes.
 if(HasEdits||EditsDirty||_layoutPending)return;
 try{
  if(!SourceUnchanged())throw new System.IO.IOException("Quelldatei wurde geändert. Bitte erneut öffnen.");
  using(var form=new PdfFormSession(_previewPath)){
   var widgets=form.Widgets.ToArray();if(widgets.Length==0)throw new NotSupportedException("Keine unterstützten sichtbaren Formularfelder gefunden.");
   _formFields=form.Fields.ToArray();_formValues=_formFields.Select(f=>f.Value).ToArray();_formWidgets=widgets;_objectIndex=-1;ClearSelection();DrawInlineForms();UpdateControls();
   // Example: 10 fields, widgets for 8 distinct fields and 1 reported unsupported gives 10 − 8 + 1
   // = 3.
   int unsupported=_formFields.Length-_formWidgets.Select(w=>w.FieldIndex).Distinct().Count()+form.Unsupported;
   SetStatus(unsupported>0?$"Formularmodus · {unsupported} nicht unterstützte Felder bleiben unverändert.":"Formularmodus · Strg+S Projekt · Strg+Umschalt+S PDF.");
  }
 } catch(Exception ex){ResetInlineForm();UpdateControls();ShowError(ex);}
}
/// <summary>
/// Leaves form mode: fields go to null, arrays to empty, and all inline controls are removed from
/// every page.
/// </summary>
void ResetInlineForm(){_formFields=null;_formWidgets=Array.Empty<PdfFormSession.Widget>();_formValues=Array.Empty<string>();_formControls.Clear();foreach(var slot in _slots)slot.FormLayer.Children.Clear();}
/// <summary>
/// Changes are ignored while controls are syncing, outside form mode, when busy or if the value is
/// unchanged; the source control is passed on so it is not overwritten.
/// </summary>
void UpdateFormValue(int index,string value,Control source){if(_formSync||!FormMode||_busy||_formValues[index]==value)return;RememberEdit();_formValues[index]=value;SyncFormControls(source);UpdateControls();}
/// <summary>
/// Field i keeps its name beside the edited field when the names differ. The same name is allowed
/// only for two radios of one group that keep AddFields' rules: distinct options, at most one
/// preselected and one Required value.
/// </summary>
static bool TryNamesCompatible(IReadOnlyList<LormeVel.Core.PdfMarkup> marks,int i,LormeVel.Core.PdfMarkup result){var m=marks[i];
 // Example: two radios named A with options x and y, at most one preselected and equal Required
 // flags are compatible; giving both option x makes them clash.
 return m.Text!=result.Text||m.Kind==MarkupKind.FormRadio&&result.Kind==MarkupKind.FormRadio&&m.FormOption!=result.FormOption&&!(m.FormSelected&&result.FormSelected)&&m.FormRequired==result.FormRequired;}
}
