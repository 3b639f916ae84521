/*
 * Defines which markup kinds are AcroForm fields, applies the form-field dialog's edits, validates
 * fields and writes them into a PdfSharp document. AddFields first validates every field and the
 * name groups. It then builds one shared Helvetica resource and a new AcroForm, and creates one
 * field dictionary per name. Radio groups get a separate widget per button under a common parent,
 * while other fields serve as their own widget. Text, combo and list appearances are delegated to
 * PdfFormSession; checkbox and radio appearances are drawn here as On/Off form XObjects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PdfSharp.Pdf;
namespace LormeVel.Core;

/// <summary>AcroForm field rules and writing used by the form designer.</summary>
public static class PdfFormDesigner {
    public static bool IsField(MarkupKind kind)=>kind is MarkupKind.FormText or MarkupKind.FormCheck or MarkupKind.FormRadio or MarkupKind.FormCombo or MarkupKind.FormList;
    public static bool IsValueField(MarkupKind kind)=>kind is MarkupKind.FormText or MarkupKind.FormCombo or MarkupKind.FormList;
    public static bool IsChoice(MarkupKind kind)=>kind is MarkupKind.FormCombo or MarkupKind.FormList;
    public static bool IsButton(MarkupKind kind)=>kind is MarkupKind.FormCheck or MarkupKind.FormRadio;
    /// <summary>
    /// CRLF is normalised first, so both line-ending styles give one choice per line; blank lines
    /// are dropped and entries are trimmed.
    /// </summary>
    public static string[] Choices(PdfMarkup field) => (field.FormChoices??"").Replace("\r\n","\n").Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
    /// <summary>Width of the label-free indicator on a larger interactive button.</summary>
    public static double ButtonWidth(PdfMarkup field,double width,double height)=>IsButton(field.Kind)&&field.FormLabel is not null?Math.Min(width,height):width;
    /// <summary>
    /// The font size is capped by FontSize, by 72% of the height and by a width estimate of 0.62 em
    /// per character, with a minimum of 1. For w=110, h=14, a 14-wide indicator, the label "Ja" and
    /// FontSize 10, the width allows 92/1.24≈74 and the height 10.08, so the result is 10.
    /// </summary>
    public static double LabelSize(PdfMarkup field,double width,double height) => Math.Max(1,Math.Min(field.FontSize,Math.Min(height*.72,(width-ButtonWidth(field,width,height)-4)/Math.Max(1,(field.FormLabel?.Length??0)*0.62))));
    /// <summary>Initial PDF size of a new field of the given kind.</summary>
    public static (double W,double H) DefaultSize(MarkupKind kind,bool multiline=false) => kind switch { MarkupKind.FormText=>multiline?(180,66):(150,22), MarkupKind.FormCombo=>(150,22), MarkupKind.FormList=>(150,72), _=>(110,14) };

    /// <summary>Form-field kinds; the form-field dialog checks names only against these.</summary>
    public static bool EditableField(PdfMarkup mark)=>IsField(mark.Kind);
    /// <summary>
    /// The form-field dialog's content on the mark. Every kind takes name, Required, size and export;
    /// text fields also value, multiline and alignment; choice fields choices and value, and only a
    /// combo its alignment; checkboxes and radios label and selection, and only a radio its option.
    /// Whatever the kind's dialog does not show stays as it was.
    /// </summary>
    public static PdfMarkup WithContent(PdfMarkup mark,string name,string label,bool selected,bool required,double fontSize,MarkupAlignment alignment,string? export,string option,string value,bool multiline,string choices){
        var m=mark with{Text=name,FormRequired=required,FontSize=fontSize,FormExport=export};
        if(mark.Kind==MarkupKind.FormText) return m with{FormValue=value,FormMultiline=multiline,Alignment=alignment};
        if(IsChoice(mark.Kind)) return m with{FormChoices=choices,FormValue=value,Alignment=mark.Kind==MarkupKind.FormCombo?alignment:mark.Alignment};
        return m with{FormLabel=label,FormSelected=selected,FormOption=mark.Kind==MarkupKind.FormRadio?option:mark.FormOption};
    }

    /// <summary>
    /// Non-field markup passes unchecked. Every field kind, buttons included, needs a non-null
    /// FormValue of at most 4000 characters.
    /// </summary>
    public static void Validate(PdfMarkup field){
        if(!IsField(field.Kind)) return;
        // A dot is excluded because PDF uses it to separate parts of hierarchical field names.
        if(string.IsNullOrWhiteSpace(field.Text)||field.Text.Length>120||field.Text.Any(c=>char.IsControl(c)||c=='.')) throw new ArgumentException("Formularfeldname: 1–120 Zeichen, ohne Punkt oder Steuerzeichen.");
        if(!double.IsFinite(field.FontSize)||field.FontSize<4||field.FontSize>144||!Enum.IsDefined(field.Alignment)) throw new ArgumentException("Ungültige Schriftgröße oder Ausrichtung.");
        if(field.FormValue is null||field.FormValue.Length>4000||(!field.FormMultiline&&(field.FormValue.Contains('\r')||field.FormValue.Contains('\n')))) throw new ArgumentException("Ungültiger Formular-Standardwert.");
        if(field.FormLabel is not null&&(field.FormLabel.Length>200||field.FormLabel.Any(char.IsControl))) throw new ArgumentException("Beschriftung: maximal 200 Zeichen, einzeilig.");
        if(IsChoice(field.Kind)){
            if(field.FormMultiline) throw new ArgumentException("Auswahlfelder sind nicht mehrzeilig.");
            if(field.FormChoices is null||field.FormChoices.Length>12000) throw new ArgumentException("Ungültige Auswahlliste.");
            // The ordinal comparison makes "a" and "A" distinct options, and the default value
            // must match one trimmed entry exactly.
            string[] choices=Choices(field); if(choices.Length<1||choices.Length>100||choices.Distinct(StringComparer.Ordinal).Count()!=choices.Length||choices.Any(o=>o.Length>120||o.Any(char.IsControl))||!choices.Contains(field.FormValue)) throw new ArgumentException("Auswahlfeld: 1–100 eindeutige Optionen, Standardwert muss in der Liste stehen.");
        }
        // The option is written as a PDF name and appearance state, so it is limited to plain
        // ASCII and may not be "Off", the reserved off state.
        if(field.Kind==MarkupKind.FormRadio&&(string.IsNullOrWhiteSpace(field.FormOption)||field.FormOption.Length>80||field.FormOption.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='_'&&c!='-')||field.FormOption=="Off")) throw new ArgumentException("Radio-Auswahlwert: Buchstaben A–Z, Zahlen, _ oder -; nicht Off.");
    }
    /// <summary>
    /// Formats numbers invariantly with at most six decimals and no trailing zeros, so content
    /// streams use dots, not locale commas.
    /// </summary>
    private static string N(double n)=>n.ToString("0.######",CultureInfo.InvariantCulture);
    internal static void AddFields(PdfDocument doc,IReadOnlyList<PdfMarkup> fields){
        if(fields.Count==0) return;
        // Every field is validated before the document is touched, so an invalid field leaves no
        // partial AcroForm behind.
        PdfFormGuard.Check(doc); foreach(var f in fields) Validate(f);
        // Only radios may share a name. Within a radio group, options must differ, at most one may
        // be preselected and Required must agree, because those values live on the shared parent.
        foreach(var g in fields.GroupBy(f=>f.Text)){ var first=g.First(); if(g.Count()>1&&g.Any(f=>f.Kind!=MarkupKind.FormRadio)) throw new ArgumentException("Feldname mehrfach vorhanden: "+g.Key+". Nur RadioButtons dürfen denselben Gruppennamen verwenden."); if(first.Kind==MarkupKind.FormRadio&&(g.Select(f=>f.FormOption).Distinct(StringComparer.Ordinal).Count()!=g.Count()||g.Count(f=>f.FormSelected)>1||g.Any(f=>f.FormRequired!=first.FormRequired))) throw new ArgumentException("Radio-Gruppe "+g.Key+": eindeutige Auswahlwerte, maximal eine Vorauswahl und einheitliches Pflichtfeld erforderlich."); }
        var font=new PdfDictionary(doc);
        font.Elements.SetName("/Type","/Font"); font.Elements.SetName("/Subtype","/Type1"); font.Elements.SetName("/BaseFont","/Helvetica"); font.Elements.SetName("/Encoding","/WinAnsiEncoding");
        doc.Internals.AddObject(font);
        // The font is referenced as /Helv both from the default appearance string and from every
        // appearance stream through the shared resources dictionary.
        var dr=new PdfDictionary(doc); dr.Elements["/Helv"]=font.ReferenceNotNull;
        var resources=new PdfDictionary(doc); resources.Elements["/Font"]=dr;
        var acroForm=new PdfDictionary(doc); var formFields=new PdfArray(doc); acroForm.Elements["/Fields"]=formFields; acroForm.Elements["/DR"]=resources;
        // NeedAppearances is false because each widget receives an explicit appearance stream
        // below or from PdfFormSession.
        acroForm.Elements.SetString("/DA","/Helv 10 Tf 0 g"); acroForm.Elements.SetBoolean("/NeedAppearances",false);
        // The new AcroForm is set as the catalog entry and replaces whatever that key held.
        doc.Internals.AddObject(acroForm); doc.Internals.Catalog.Elements["/AcroForm"]=acroForm.ReferenceNotNull;

        foreach(var group in fields.GroupBy(f=>f.Text)){
            PdfMarkup first=group.First(); bool radio=first.Kind==MarkupKind.FormRadio, value=IsValueField(first.Kind), choice=IsChoice(first.Kind), combo=first.Kind==MarkupKind.FormCombo;
            var root=new PdfDictionary(doc);
            root.Elements.SetString("/T",first.Text);
            root.Elements.SetName("/FT",choice?"/Ch":value?"/Tx":"/Btn");
            // The field flag bits are Required (1<<1), Multiline (1<<12) for text only,
            // NoToggleToOff plus Radio (1<<14, 1<<15) for radios, and Combo (1<<17). A list sets
            // none of them, and without Combo it stays a list box.
            root.Elements.SetInteger("/Ff",(first.FormRequired?1<<1:0)|(radio?(1<<14)|(1<<15):0)|((value&&!choice&&first.FormMultiline)?(1<<12):0)|(combo?(1<<17):0));
            doc.Internals.AddObject(root); formFields.Elements.Add(root.ReferenceNotNull);
            // For a radio group, this is the option of the preselected button, or Off. For a
            // checkbox, it is Yes or Off.
            string selected=radio?group.FirstOrDefault(f=>f.FormSelected)?.FormOption??"Off":(first.FormSelected?"Yes":"Off");
            if(value){
                root.Elements.SetString("/V",first.FormValue); root.Elements.SetString("/DV",first.FormValue);
                // The alignment enum's integer value is written directly as the /Q quadding code.
                root.Elements.SetString("/DA","/Helv "+N(first.FontSize)+" Tf 0 g"); root.Elements.SetInteger("/Q",(int)first.Alignment);
                // Choices are written as Unicode strings; text fields get a MaxLen equal to the
                // 4000-character limit in Validate.
                if(choice){var opt=new PdfArray(doc);foreach(string c in Choices(first))opt.Elements.Add(new PdfString(c,PdfStringEncoding.Unicode));root.Elements["/Opt"]=opt;}else{root.Elements.SetInteger("/MaxLen",4000);}
            } else { root.Elements.SetName("/V","/"+selected); root.Elements.SetName("/DV","/"+selected); }
            PdfArray? kids=null;
            if(radio){kids=new PdfArray(doc);root.Elements["/Kids"]=kids;}
            foreach(var field in group){
                var page=doc.Pages[field.Page]; double pw=page.Width.Point, ph=page.Height.Point;
                // Markup y runs downward from the top, while PDF y runs upward. With Y1=0.1,
                // Y2=0.2 and a page height of 800, y=(1-0.2)*800=640 and h=80.
                double x=Math.Min(field.X1,field.X2)*pw, y=(1-Math.Max(field.Y1,field.Y2))*ph;
                double w=Math.Abs(field.X2-field.X1)*pw, h=Math.Abs(field.Y2-field.Y1)*ph;
                // Widgets smaller than 6 points in either direction, or outside the page by more
                // than 0.001 point, are refused.
                if(!double.IsFinite(x+y+w+h)||w<6||h<6||x<0||y<0||x+w>pw+.001||y+h>ph+.001) throw new ArgumentException("Formularfeld zu klein oder außerhalb der Seite: "+field.Text);
                double buttonWidth=ButtonWidth(field,w,h);
                // A button with an empty, non-null label shrinks to a square indicator. A null
                // label leaves ButtonWidth equal to the full width.
                if(IsButton(field.Kind)&&field.FormLabel==""){w=Math.Min(w,h);}
                // Radios need a separate widget per button under the shared root; every other kind
                // merges field and widget into one dictionary.
                var widget=radio?new PdfDictionary(doc):root;
                // Annotation flag 1<<2 is Print, so the field also appears in printed output.
                widget.Elements.SetName("/Type","/Annot"); widget.Elements.SetName("/Subtype","/Widget"); widget.Elements.SetInteger("/F",1<<2);
                var rect=new PdfArray(doc); foreach(double n in new[]{x,y,x+w,y+h}) rect.Elements.Add(new PdfReal(n)); widget.Elements["/Rect"]=rect;
                widget.Elements["/P"]=page.ReferenceNotNull;
                var mk=new PdfDictionary(doc); mk.Elements["/BC"]=new PdfLiteral("[0.25 0.25 0.25]"); mk.Elements["/BG"]=new PdfLiteral("[1 1 1]"); widget.Elements["/MK"]=mk;
                var bs=new PdfDictionary(doc); bs.Elements.SetInteger("/W",1); bs.Elements.SetName("/S","/S"); widget.Elements["/BS"]=bs;
                if(radio){widget.Elements["/Parent"]=root.ReferenceNotNull;doc.Internals.AddObject(widget);kids!.Elements.Add(widget.ReferenceNotNull);}
                // Builds one appearance state as a form XObject sized w×h, using the shared font
                // resources.
                PdfDictionary Appearance(bool on){
                    // Wrap every custom appearance in its own graphics state so its colours cannot leak into other content.
                    var content=new StringBuilder("q 1 g 0.25 G 1 w\n");
                    if(radio){
                        // Radio-button ON is a small filled circle. It must fit inside the button square,
                        // so the diameter is derived from both dimensions rather than from width alone.
                        double cx=buttonWidth/2, cy=h/2;
                        // Four Bézier quarter arcs with the standard 0.5522847498 control-point
                        // factor approximate a circle around the centre.
                        void Circle(double radius){ double k=radius*.5522847498; content.Append($"{N(cx+radius)} {N(cy)} m {N(cx+radius)} {N(cy+k)} {N(cx+k)} {N(cy+radius)} {N(cx)} {N(cy+radius)} c {N(cx-k)} {N(cy+radius)} {N(cx-radius)} {N(cy+k)} {N(cx-radius)} {N(cy)} c {N(cx-radius)} {N(cy-k)} {N(cx-k)} {N(cy-radius)} {N(cx)} {N(cy-radius)} c {N(cx+k)} {N(cy-radius)} {N(cx+radius)} {N(cy-k)} {N(cx+radius)} {N(cy)} c h\n"); }
                        // Subtracting 0.6 keeps the 1-point stroke, which extends 0.5 outward,
                        // inside the bounding box.
                        double outerRadius=Math.Min(buttonWidth,h)/2-.6; Circle(outerRadius); content.Append("B\n");
                        if(on){content.Append("0 g\n");Circle(outerRadius*.48);content.Append("f\n");}
                    }
                    else{
                        // The box is inset by half the 1-point line width, so its border stays
                        // within the BBox.
                        content.Append($"0.5 0.5 {N(buttonWidth-1)} {N(h-1)} re B\n");
                        // The tick is a two-segment line scaled to the indicator, with round caps
                        // and joins and a width of 10% of the smaller side but at least 0.7.
                        if(on) content.Append($"0 G {N(Math.Max(.7,Math.Min(w,h)*.1))} w 1 J 1 j {N(buttonWidth*.2)} {N(h*.5)} m {N(buttonWidth*.43)} {N(h*.25)} l {N(buttonWidth*.8)} {N(h*.76)} l S\n");
                    }
                    // A label is drawn only when more than 4 points remain beside the indicator.
                    if(!string.IsNullOrEmpty(field.FormLabel)&&w>buttonWidth+4){
                        double size=LabelSize(field,w,h);
                        // Do not interpret unchecked user text as PDF syntax or implicitly encode it to US-ASCII. CP-1252 is the
                        // application interoperability policy and is written as PDF hexadecimal string tokens.
                        string labelHex=Convert.ToHexString(field.FormLabel.Select(PdfFormSession.EncodeWinAnsi).ToArray());
                        // The label area is clipped so long text stops at the widget edge; the
                        // baseline is placed so the text sits roughly centred vertically.
                        content.Append($"q {N(buttonWidth+4)} 0 {N(w-buttonWidth-4)} {N(h)} re W n BT /Helv {N(size)} Tf 0 g 1 0 0 1 {N(buttonWidth+4)} {N((h-size)/2+size*.12)} Tm <{labelHex}> Tj ET Q\n");
                    }
                    content.Append("Q\n");
                    var ap=new PdfDictionary(doc); ap.Elements.SetName("/Type","/XObject"); ap.Elements.SetName("/Subtype","/Form"); ap.Elements.SetInteger("/FormType",1);
                    // ASCII encoding is sufficient because numbers are formatted invariantly and
                    // the label is emitted as hexadecimal.
                    ap.Elements["/BBox"]=new PdfLiteral($"[0 0 {N(w)} {N(h)}]"); ap.Elements["/Resources"]=resources; ap.CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
                    doc.Internals.AddObject(ap); return ap;
                }
                if(value){
                    // This non-standard boolean key is set only on text, combo and list widgets.
                    widget.Elements.SetBoolean("/SelvaBexField",true);
                    if(field.Kind==MarkupKind.FormList)PdfFormSession.WriteListAppearance(doc,root,widget,Choices(field),field.FormValue);
                    else PdfFormSession.WriteTextAppearance(doc,acroForm,root,widget,field.FormValue,field.FormMultiline);
                } else {
                    if(field.FormLabel!=null)widget.Elements.SetString("/SelvaBexLabel",field.FormLabel);
                    // For radios, each widget's on-state is its own option. With options A and B
                    // and B preselected, B's /AS is /B and A's is /Off.
                    string onState=radio ? field.FormOption! : "Yes"; widget.Elements.SetName("/AS",selected==onState?"/"+onState:"/Off");
                    var appearance=new PdfDictionary(doc); var states=new PdfDictionary(doc); appearance.Elements["/N"]=states; widget.Elements["/AP"]=appearance;
                    // Both states are always written, so a viewer can toggle between them without
                    // regenerating appearances.
                    states.Elements["/Off"]=Appearance(false).ReferenceNotNull; states.Elements["/"+onState]=Appearance(true).ReferenceNotNull;
                }
                var annots=page.Elements.GetArray("/Annots");
                // The page's existing annotations are kept, and the widget is appended to them.
                if(annots is null){annots=new PdfArray(doc);page.Elements["/Annots"]=annots;}
                annots.Elements.Add(widget.ReferenceNotNull);
            }
        }
    }
}

/// <summary>Thrown when an unmodified page graph contains interactive features this editor does not preserve.</summary>
public sealed class PdfInteractiveFormException : NotSupportedException {
    /// <summary>
    /// The German message tells the user that the PDF contains form or signature fields and cannot
    /// be imported unchanged.
    /// </summary>
    public PdfInteractiveFormException():base("PDF enthält Formular- oder Signaturfelder. Ein unveränderter Seitenimport ist nicht möglich."){}
}
