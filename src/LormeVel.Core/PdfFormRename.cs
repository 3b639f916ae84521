namespace LormeVel.Core;

/// <summary>Renaming a designed form field under AddFields' name rules.</summary>
public static class PdfFormRename {
    public sealed record Result(bool Merged,string[] Warnings,PdfMarkup Mark);

    /// <summary>
    /// Every entry other than index is an edited copy of the field at index and takes its structure:
    /// kind, page and box. A blank label stays null where that field had none, because the dialog
    /// shows null as blank and null lets a button's indicator fill the box (ButtonWidth).
    /// </summary>
    public static PdfMarkup[] NormalizeStructure(IReadOnlyList<PdfMarkup> marks,int index){
        var s=marks[index];
        return [.. marks.Select((m,i)=>i==index?m:m with{Kind=s.Kind,Page=s.Page,X1=s.X1,Y1=s.Y1,X2=s.X2,Y2=s.Y2,FormLabel=m.FormLabel==""&&s.FormLabel is null?null:m.FormLabel})];
    }

    /// <summary>
    /// Field index renamed, checked against the clashing field conflict. Only radios share a name, so
    /// the rename is merged only when both are radios and the field joins that group. It then keeps
    /// the group's rules: the group's Required value, a free option ("Option1_2" like a pasted
    /// radio) and no second preselection. Each change adds a warning for the user to confirm.
    /// </summary>
    public static Result Preview(PdfMarkup[] marks,int index,string name,string? label,string? export,string option,int conflict){
        var m=marks[index] with{Text=name,FormLabel=label,FormExport=export,FormOption=option};
        var other=marks[conflict];
        if(m.Kind!=MarkupKind.FormRadio||other.Kind!=MarkupKind.FormRadio) return new(false,[],m);
        var group=marks.Where((f,i)=>i!=index&&f.Kind==MarkupKind.FormRadio&&f.Text==name).ToArray();
        var warnings=new List<string>();
        if(m.FormRequired!=other.FormRequired){m=m with{FormRequired=other.FormRequired};warnings.Add("Das Feld übernimmt die Pflichtfeld-Einstellung der Radio-Gruppe.");}
        if(group.Any(f=>f.FormOption==option)){int n=2;while(group.Any(f=>f.FormOption==option+"_"+n))n++;m=m with{FormOption=option+"_"+n};warnings.Add("Der Auswahlwert ist in der Gruppe schon vergeben und wird durch einen freien ersetzt.");}
        if(m.FormSelected&&group.Any(f=>f.FormSelected)){m=m with{FormSelected=false};warnings.Add("Die Vorauswahl wird entfernt, weil die Gruppe schon eine hat.");}
        return new(true,[.. warnings],m);
    }
}
