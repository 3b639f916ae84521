/*
 * Builds the WPF dialogs for managing stored signature templates and for picking one to insert,
 * with SignatureVault handling the storage. Show either opens a management window with buttons to
 * draw, import or delete templates, or hands off to QuickInsert. QuickInsert takes a template and
 * its PIN and returns the string from SignatureVault.Unlock. Create and Import each open a child
 * dialog that collects a name, a PIN typed twice and the signature data, pass them to
 * SignatureVault.Create, and report success through DialogResult. When pro is false, only the
 * first three entries from SignatureVault.List can be used, and new ones are refused once three
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
namespace LormeVel;

internal static class SignatureDialog{
    /// <summary>
    /// The height follows the content but is capped at 88% of the work area. Content taller than
    /// that scrolls inside the ScrollViewer added by Body.
    /// </summary>
    static Window Dialog(Window owner,string title,double width)=>new(){Owner=owner,Title=title,Width=width,SizeToContent=SizeToContent.Height,MaxHeight=SystemParameters.WorkArea.Height*.88,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,ShowInTaskbar=false};
    /// <summary>
    /// SetResourceReference binds the colours to the "Panel" and "Ink" resource keys, so they
    /// follow later resource changes instead of being copied once.
    /// </summary>
    static StackPanel Body(Window d)
    {
        d.SetResourceReference(Control.BackgroundProperty,"Panel");
        d.SetResourceReference(Control.ForegroundProperty,"Ink");
        var panel=new StackPanel{Margin=new Thickness(20)};
        d.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        return panel;
    }
    static Button Button(string label, Action action) { var b = new Button { Content = label, Margin = new Thickness(0, 6, 0, 0) };
        b.Click += (_, _) => action();
        return b;
    }
    /// <summary>
    /// With insert set, this returns whatever QuickInsert returns. The management window itself
    /// always returns null after it closes.
    /// </summary>
    internal static string? Show(Window owner,bool pro,bool insert)
    {
        if(insert)return QuickInsert(owner,pro);
        var d=Dialog(owner,"Unterschriften",480);var p=Body(d);
        var label=new TextBlock{FontSize=18,FontWeight=FontWeights.SemiBold};p.Children.Add(label);
        var list=new ComboBox{Margin=new Thickness(0,12,0,6),DisplayMemberPath=nameof(SignatureVault.Entry.Name)};p.Children.Add(list);
        p.Children.Add(new TextBlock{Text="PIN",Margin=new Thickness(0,8,0,4)});
        var pin=new PasswordBox{MaxLength=32,Padding=new Thickness(8)};
        pin.SetResourceReference(Control.BackgroundProperty,"Background");
        pin.SetResourceReference(Control.ForegroundProperty,"Ink");
        p.Children.Add(pin);var error=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brushes.IndianRed,Margin=new Thickness(0,6,0,4)};p.Children.Add(error);
        // Reads a fresh list from the vault each time and selects the first entry, or none when
        // the list is empty. In free mode the label caps the count, so five stored templates show
        // "3/3" plus the notice that the rest are inactive.
        void Reload(){
            var items=SignatureVault.List();list.ItemsSource=items;list.SelectedIndex=items.Length>0?0:-1;
            label.Text=pro?$"Unterschriften · {items.Length} gespeichert (Pro)":$"Unterschriften · {Math.Min(3,items.Length)}/3 aktiv (Free)";
            if(!pro&&items.Length>3)error.Text="Die ersten drei Vorlagen (alphabetisch) sind aktiv. Weitere Vorlagen bleiben gespeichert.";
        }
        // Clears the old error before the action and shows the message of any exception. It clears
        // the PIN in every outcome, so a typed PIN never outlives one action.
        void Run(Action a)
        {
            try{error.Text="";a();}catch(Exception ex){error.Text=ex.Message;}finally{pin.Clear();}
        }
        p.Children.Add(Button("Neue Unterschrift zeichnen",()=>Run(()=>
        {
            // The limit is checked against a fresh List at click time, not against the cached
            // ItemsSource.
            if(!pro&&SignatureVault.List().Length>=3)throw new InvalidOperationException("Free erlaubt maximal drei Unterschriften.");
            if(Create(d,pro))Reload();
        })));
        p.Children.Add(Button("PNG importieren",()=>Run(()=>
        {
            if(!pro&&SignatureVault.List().Length>=3)throw new InvalidOperationException("Free erlaubt maximal drei Unterschriften.");
            if(Import(d,pro))Reload();
        })));
        p.Children.Add(Button("Ausgewählte Unterschrift löschen",()=>Run(()=>
        {
            // Does nothing when no entry is selected. The confirmation defaults to No. The PIN
            // typed above goes to SignatureVault.Delete, and any exception it throws appears
            // through Run.
            if(list.SelectedItem is not SignatureVault.Entry item)return;
            if(DesignDialog.Show(d,"Vorlage dauerhaft löschen?","Unterschriften",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No,"Löschen")==MessageBoxResult.Yes)
            {SignatureVault.Delete(item,pin.Password);Reload();}
        })));
        p.Children.Add(new TextBlock{Text="Vorlagen sind an dieses Windows-Profil und ihre PIN gebunden. Eine eingefügte Unterschrift ist ein sichtbares Objekt, keine zertifikatsbasierte digitale Signatur.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,4),FontSize=12});
        p.Children.Add(Button("Schließen",()=>d.Close()));Reload();
        d.ShowDialog();return null;
    }
    /// <summary>
    /// result stays null unless Apply unlocks a template. In that case setting DialogResult closes
    /// the window and ShowDialog returns that string.
    /// </summary>
    static string? QuickInsert(Window owner,bool pro)
    {
        var d=Dialog(owner,"Unterschrift einfügen",360);var p=Body(d);
        var list=new ComboBox{DisplayMemberPath=nameof(SignatureVault.Entry.Name),Margin=new Thickness(0,0,0,10)};p.Children.Add(list);
        var pin=new PasswordBox{MaxLength=32,Padding=new Thickness(8)};
        pin.SetResourceReference(Control.BackgroundProperty,"Background");
        pin.SetResourceReference(Control.ForegroundProperty,"Ink");
        p.Children.Add(new TextBlock{Text="PIN",Margin=new Thickness(0,0,0,4)});
        p.Children.Add(pin);
        var error=new TextBlock{Foreground=Brushes.IndianRed,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,5)};p.Children.Add(error);
        string? result=null;
        var ok=new Button
        {
            Content=L.T("Einfügen"),
            IsDefault=true,
            Margin=new Thickness(0,5,0,0),
            Style=(Style)d.FindResource("PrimaryButton")
        };
        p.Children.Add(ok);
        // Opens the management window modally over this dialog. Afterwards the list is reloaded
        // because templates may have been added or deleted, and the PIN box gets focus back.
        void Manage(){Show(d,pro,false);Reload();Focus();}
        p.Children.Add(Button("Unterschriften verwalten …",Manage));
        p.Children.Add(new Button{Content=L.T("Abbrechen"),IsCancel=true,Margin=new Thickness(0,6,0,0)});
        void Focus(){if(pin.IsEnabled)pin.Focus();}
        // In free mode only the first three templates are offered. With none available, both the
        // insert button and the PIN box are disabled.
        void Reload()
        {
            var all=SignatureVault.List();
            var items=pro?all:all.Take(3).ToArray();
            list.ItemsSource=items;list.SelectedIndex=items.Length>0?0:-1;ok.IsEnabled=items.Length>0;pin.IsEnabled=items.Length>0;
        }
        void Apply()
        {
            try
            {
                if(list.SelectedItem is not SignatureVault.Entry selected)return;
                // Re-checks the selected Id against a fresh List, so a template that dropped out
                // of the first three since Reload stays locked.
                if(!pro&&!SignatureVault.List().Take(3).Any(x=>x.Id==selected.Id))throw new InvalidOperationException("Vorlage ist in Free gesperrt.");
                // If Unlock throws, the catch shows the message, clears the PIN and refocuses it,
                // and the dialog stays open for another try.
                result=SignatureVault.Unlock(selected,pin.Password);
                d.DialogResult=true;
            }
            catch(Exception ex){error.Text=ex.Message;pin.Clear();Focus();}
        }
        ok.Click+=(_,_)=>Apply();
        // Enter in the PIN box calls Apply directly. Marking it handled keeps the same key from
        // also pressing the default button, which would run Apply a second time.
        pin.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;Apply();}};
        // A PIN typed for one template is discarded when another is selected.
        list.SelectionChanged+=(_,_)=>{pin.Clear();if(!list.IsDropDownOpen)Focus();};
        // While the drop-down is open the insert button is not the default, so Enter only confirms
        // the list choice. Closing the drop-down restores the default and moves focus to the PIN.
        list.DropDownOpened+=(_,_)=>ok.IsDefault=false;
        list.DropDownClosed+=(_,_)=>{ok.IsDefault=true;Focus();};
        Reload();
        // After the first render, the drop-down opens when there is more than one template to
        // choose from. Otherwise the focus goes straight to the PIN.
        d.ContentRendered+=(_,_)=>
        {
            if(list.Items.Count>1){list.Focus();list.IsDropDownOpen=true;}
            else Focus();
        };
        d.ShowDialog();return result;
    }
    /// <summary>
    /// Returns false when the file dialog is cancelled. SignaturePng.Import runs before the naming
    /// dialog opens, so an exception from it reaches the caller; in Show, Run displays it.
    /// </summary>
    static bool Import(Window owner,bool pro)
    {
        var f=new Microsoft.Win32.OpenFileDialog{Filter="PNG (*.png)|*.png",CheckFileExists=true};
        if(f.ShowDialog(owner)!=true)return false;
        var data=SignaturePng.Import(f.FileName);var d=Dialog(owner,"PNG-Unterschrift",420);var p=Body(d);
        p.Children.Add(new Image{Source=SignaturePng.Bitmap(data),Height=100,Stretch=Stretch.Uniform});
        p.Children.Add(new TextBlock{Text=L.T("Bezeichnung"),Margin=new Thickness(0,8,0,4)});
        // The file name without its extension is offered as the default label.
        var name=new TextBox{Text=System.IO.Path.GetFileNameWithoutExtension(f.FileName),MaxLength=80};p.Children.Add(name);
        PasswordBox Pw(string text){p.Children.Add(new TextBlock{Text=text,Margin=new Thickness(0,8,0,4)});
            var x=new PasswordBox{MaxLength=32,Padding=new Thickness(8)};
            x.SetResourceReference(Control.BackgroundProperty,"Background");
            x.SetResourceReference(Control.ForegroundProperty,"Ink");
            p.Children.Add(x);return x;}
        var pin=Pw("PIN (mindestens 6 Ziffern)");var confirm=Pw("PIN wiederholen");var error=new TextBlock{Foreground=Brushes.IndianRed,TextWrapping=TextWrapping.Wrap};p.Children.Add(error);
        void Save()
        {
            // A PIN mismatch is reported before anything reaches the vault. Both boxes are cleared
            // afterwards whether saving succeeded or not.
            try{if(pin.Password!=confirm.Password)throw new ArgumentException("PINs stimmen nicht überein.");
            SignatureVault.Create(name.Text,pin.Password,data,pro);d.DialogResult=true;}
            catch(Exception ex){error.Text=ex.Message;}
            finally{pin.Clear();confirm.Clear();}
        }
        var save=Button("Speichern",Save);save.IsDefault=true;p.Children.Add(save);
        p.Children.Add(new Button{Content=L.T("Abbrechen"),IsCancel=true,Margin=new Thickness(0,6,0,0)});
        return d.ShowDialog()==true;
    }
    /// <summary>
    /// Records mouse or pen strokes on a 480 by 160 canvas and encodes them into a byte string that
    /// is saved as a new template.
    /// </summary>
    static bool Create(Window owner,bool pro)
    {
        var d=Dialog(owner,"Neue Unterschrift",560);var p=Body(d);
        p.Children.Add(new TextBlock{Text=L.T("Bezeichnung")});
        var name=new TextBox{MaxLength=80};p.Children.Add(name);
        p.Children.Add(new TextBlock{Text=L.T("Mit Maus oder Stift zeichnen"),Margin=new Thickness(0,12,0,5)});
        var canvas=new Canvas{Width=480,Height=160,Background=Brushes.White,ClipToBounds=true,Cursor=Cursors.Pen};
        p.Children.Add(canvas);
        // strokes keeps every finished or ongoing stroke. current and visual refer to the stroke
        // being drawn and are null between strokes.
        var strokes=new List<List<Point>>();List<Point>? current=null;Polyline? visual=null;
        // Positions are clamped because, while the mouse is captured, the canvas also receives
        // points outside its bounds.
        Point Clamp(MouseEventArgs e){var pt=e.GetPosition(canvas);return new Point(Math.Clamp(pt.X,0,480),Math.Clamp(pt.Y,0,160));}
        canvas.MouseLeftButtonDown+=(_,e)=>
        {
            // Counts every point plus one per stroke. Each point later becomes two bytes and each
            // stroke a two-byte end marker, so this caps the encoded size; for example, ten
            // strokes of 100 points count 1010, leaving room for 480 more.
            if(strokes.Sum(s=>s.Count)+strokes.Count>=1490)return;
            current=[Clamp(e)];strokes.Add(current);
            visual=new Polyline{Stroke=Brushes.Black,StrokeThickness=2.3,StrokeLineJoin=PenLineJoin.Round,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round};
            // Capturing the mouse keeps moves and the button release flowing to the canvas even
            // when the pointer leaves it.
            visual.Points.Add(current[0]);canvas.Children.Add(visual);canvas.CaptureMouse();e.Handled=true;
        };
        canvas.MouseMove+=(_,e)=>
        {
            if(current==null||visual==null||e.LeftButton!=MouseButtonState.Pressed)return;
            var point=Clamp(e);
            // Skips points closer than 1.6 units to the previous one, thinning the stroke, and
            // stops adding once the budget is reached.
            if((point-current[^1]).Length<1.6||strokes.Sum(s=>s.Count)+strokes.Count>=1490)return;
            current.Add(point);visual.Points.Add(point);
        };
        canvas.MouseLeftButtonUp+=(_,_)=>{current=null;visual=null;canvas.ReleaseMouseCapture();};
        // Ends the current stroke if capture is lost without a button release.
        canvas.LostMouseCapture+=(_,_)=>{current=null;visual=null;};
        // Clears both the stored points and the drawn polylines.
        p.Children.Add(Button("Zeichnung leeren",()=>{strokes.Clear();canvas.Children.Clear();}));
        PasswordBox Pw(string text)
        {
            p.Children.Add(new TextBlock{Text=text,Margin=new Thickness(0,8,0,4)});
            var x=new PasswordBox{MaxLength=32,Padding=new Thickness(8)};
            x.SetResourceReference(Control.BackgroundProperty,"Background");
            x.SetResourceReference(Control.ForegroundProperty,"Ink");
            p.Children.Add(x);return x;
        }
        var pin=Pw("PIN (mindestens 6 Ziffern)");var confirm=Pw("PIN wiederholen");var error=new TextBlock{Foreground=Brushes.IndianRed,TextWrapping=TextWrapping.Wrap};p.Children.Add(error);
        void Save()
        {
            try
            {
                if(pin.Password!=confirm.Password)throw new ArgumentException("PINs stimmen nicht überein.");
                var raw=new List<byte>();
                // Strokes with a single point, such as bare clicks, are dropped. Each coordinate
                // is scaled to 0–254, so x=240 becomes 127 and y=160 becomes 254. Because 255
                // never appears as a coordinate, the pair 255,255 can mark the end of a stroke,
                // and the bytes are passed on as Base64.
                foreach(var stroke in strokes.Where(s=>s.Count>1))
                {
                    foreach(var pt in stroke){raw.Add((byte)Math.Round(pt.X/480*254));raw.Add((byte)Math.Round(pt.Y/160*254));}
                    raw.Add(255);raw.Add(255);
                }
                SignatureVault.Create(name.Text,pin.Password,Convert.ToBase64String(raw.ToArray()),pro);d.DialogResult=true;
            }catch(Exception ex){error.Text=ex.Message;}finally{pin.Clear();confirm.Clear();}
        }
        p.Children.Add(Button("Speichern",Save));
        // Closing without setting DialogResult makes ShowDialog return false, so the caller does
        // not reload.
        p.Children.Add(Button("Abbrechen",()=>d.Close()));
        return d.ShowDialog()==true;
    }
}
