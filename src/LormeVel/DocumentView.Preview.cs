/*
 * Builds and drives the page preview, and hosts the merge tool and toolbar state.
 * RequestPreviewAsync rebuilds one bordered slot per page under _previewGate and keeps the scroll
 * position anchored to the previous spot. ScheduleRender and RenderVisibleAsync then fill in page
 * images one page per pass, starting around the viewport. A generation counter makes older
 * in-flight requests drop their results, and _layoutPending keeps rendering and scroll tracking
 * off the slots during a rebuild. Navigation and zoom handlers change _pageIndex or _zoom and
 * request a new layout, and Merge_Click combines the listed PDFs into a new file, with an
 * image-only fallback for PDFs that have form fields.
 */
using System.IO;
using LormeVel.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace LormeVel;

public partial class DocumentView : UserControl
{
    async Task RequestPreviewAsync()
    {
        // Incrementing _previewGeneration before waiting on the gate marks every earlier request
        // as stale. Path, zoom and page are captured so this request stays consistent if those
        // fields change while it waits.
        if(!_ready||_closed)return;int request=++_previewGeneration;var path=_previewPath;var zoom=_zoom;int anchorIndex=_pageIndex;
        double anchorFraction=0;
        // Records how far into the current page the view is scrolled. For example, offset 1300
        // with slot Top 1000 and Height 1200 gives 0.25, so after the rebuild the view returns to
        // the same relative spot even though zoom changed every size.
        if(_slots.Count>anchorIndex){var slot=_slots[anchorIndex];anchorFraction=Math.Clamp((PreviewScroll.VerticalOffset-slot.Top)/Math.Max(1,slot.Height),0,1);}
        if(_gesture)CancelEditGesture();
        // _layoutPending and the stopped timer keep rendering and scroll tracking away from the
        // slots while they are replaced.
        _layoutPending=true;_renderTimer.Stop();await _previewGate.WaitAsync();
        try
        {
            // Checked again after the wait, because the view may have closed or a newer request
            // may have started meanwhile.
            if(_closed||request!=_previewGeneration)return;
            if(path==null){_preview.Dispose();return;}
            await _preview.OpenAsync(path);if(_closed||request!=_previewGeneration)return;
            // Sizes are read only while the list is empty, so a zoom change reuses them. The catch
            // block clears the list so the next request reads them again.
            if(_pageSizes.Count==0)for(int i=0;i<_preview.PageCount;i++)_pageSizes.Add(_preview.GetPageSize(i));
            _pageCount=_pageSizes.Count;_pageIndex=Math.Clamp(anchorIndex,0,_pageCount-1);
            // Pages rotated by 90 or 270 degrees swap width and height for fitting and stacking.
            var displaySizes=_pageSizes.Select((s,i)=>_rotations.GetValueOrDefault(i)%180!=0?new Size(s.Height,s.Width):s).ToArray();
            double maxW=displaySizes.Max(p=>p.Width),maxH=displaySizes.Max(p=>p.Height);
            double availW=Math.Max(100,PreviewScroll.ActualWidth-48),availH=Math.Max(100,PreviewScroll.ActualHeight-36);
            // A negative zoom fits the widest page to the width alone, while zero takes the
            // smaller ratio so the largest page fits both ways. With availW 800, maxW 600, availH
            // 500 and maxH 800, fit-width gives 1.333 and fit-page gives 0.625.
            _fitFactor=zoom<0?availW/maxW:Math.Min(availW/maxW,availH/maxH);
            double factor=zoom<=0?_fitFactor:zoom;_displayZoom=factor;
            _slots.Clear();PreviewPages.Children.Clear();double top=0;
            for(int i=0;i<_pageSizes.Count;i++)
            {
                // The image and both canvases are sized from the unrotated page, because the
                // border's LayoutTransform rotates the whole stack. The slot height therefore uses
                // the rotated display size instead.
                var original=_pageSizes[i];double width=Math.Max(1,original.Width*factor),height=Math.Max(1,original.Height*factor);
                var image=new Image{Width=width,Height=height,Stretch=Stretch.Fill};image.SnapsToDevicePixels=true;
                // The overlay ignores hit testing so it never takes pointer input.
                var overlay=new Canvas{Width=width,Height=height};overlay.ClipToBounds=true;overlay.IsHitTestVisible=false;
                var formLayer=new Canvas{Width=width,Height=height};formLayer.ClipToBounds=true;
                var grid=new Grid();grid.Children.Add(image);grid.Children.Add(overlay);grid.Children.Add(formLayer);
                var border=new Border{Background=Brushes.White,Width=width,Height=height,Margin=new Thickness(0,0,0,PageGap),HorizontalAlignment=HorizontalAlignment.Center,Child=grid,Effect=new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=9,ShadowDepth=2,Opacity=.16,Color=Colors.Black}};
                border.LayoutTransform=new RotateTransform(_rotations.GetValueOrDefault(i));
                // Top grows by each page height plus PageGap, matching the border's bottom margin,
                // so slot positions match the stacked layout that PageAt searches.
                PreviewPages.Children.Add(border);double itemHeight=displaySizes[i].Height*factor;_slots.Add(new PageSlot(image,border,overlay,formLayer,top,itemHeight));top+=itemHeight+PageGap;
            }
            // UpdateLayout measures the new pages before the offset is set, so the scroll extent
            // already covers them.
            RedrawOverlays();DrawInlineForms();PreviewScroll.UpdateLayout();
            var anchored=_slots[_pageIndex];PreviewScroll.ScrollToVerticalOffset(anchored.Top+anchorFraction*anchored.Height);
            PreviewMessage.Visibility=Visibility.Collapsed;
        }
        catch(Exception ex)
        {
            // Only the current request shows its failure, and it resets the page state so the
            // controls treat the view as having no pages.
            if(!_closed&&request==_previewGeneration){_slots.Clear();_pageSizes.Clear();PreviewPages.Children.Clear();PreviewMessage.Text="Vorschau nicht verfügbar.\n"+ex.Message;PreviewMessage.Visibility=Visibility.Visible;_pageCount=0;_preview.Dispose();}
        }
        finally
        {
            // A view closed mid-request disposes the preview here. Only the current request clears
            // _layoutPending and starts rendering, because a newer one owns the layout. The gate
            // is always released so waiting callers proceed.
            if(_closed)_preview.Dispose();
            else if(request==_previewGeneration){_layoutPending=false;UpdateControls();ScheduleRender();}
            _previewGate.Release();
        }
    }

    /// <summary>
    /// Starts _renderTimer only when it is not already running, so a burst of scroll events leaves
    /// a single pending tick instead of restarting the delay.
    /// </summary>
    void ScheduleRender()
    {
        if(_closed||!_active||_layoutPending||_slots.Count==0)
            return;
        if(!_renderTimer.IsEnabled)
            _renderTimer.Start();
    }

    /// <summary>
    /// Binary search for the first slot whose bottom edge plus gap lies beyond y. With a slot at
    /// Top 0, Height 1000 and gap 10, y 1005 still maps to page 0, so the gap belongs to the page
    /// above. Any y past the end gives the last index, and an empty list gives 0.
    /// </summary>
    int PageAt(double y)
    {
        int low=0,high=_slots.Count-1;
        while(low<high)
        {
            int middle=low+(high-low)/2;
            if(_slots[middle].Top+_slots[middle].Height+PageGap<=y)low=middle+1;else high=middle;
        }
        return low;
    }

    void PreviewScroll_ScrollChanged(object? sender,ScrollChangedEventArgs e)
    {
        // Scroll events bubbled up from nested elements are ignored through the OriginalSource
        // check.
        if(!_ready||_closed||!_active||_layoutPending||_slots.Count==0||!ReferenceEquals(e.OriginalSource,PreviewScroll))
            return;
        if(e.VerticalChange!=0)
        {
            // Within 1 px of the bottom the last page is chosen, even if it is too short to reach
            // the probe point. Otherwise the probe sits min(24, a quarter of the viewport) below
            // the top edge.
            int page=PreviewScroll.ScrollableHeight>1&&PreviewScroll.VerticalOffset>=PreviewScroll.ScrollableHeight-1?_slots.Count-1:PageAt(PreviewScroll.VerticalOffset+Math.Min(24,PreviewScroll.ViewportHeight/4));
            if(page!=_pageIndex)
            {
                _pageIndex=page;
                UpdateControls();
            }
        }
        // During a whole-object drag, scrolling moves the content under a still pointer, so the
        // drag preview is recomputed.
        if(WholeObjectDrag&&(e.VerticalChange!=0||e.HorizontalChange!=0))PreviewWholeDrag(Mouse.GetPosition);
        ScheduleRender();
    }

    /// <summary>
    /// Renders at most one page per call, then reschedules itself until no visible or neighbouring
    /// page lacks an image.
    /// </summary>
    async Task RenderVisibleAsync()
    {
        if(_closed||!_active||_layoutPending||_slots.Count==0)
            return;
        // Wait(0) does not block. If a layout or another render holds the gate, it tries again on
        // a later tick.
        if(!_previewGate.Wait(0))
        {
            ScheduleRender();
            return;
        }
        int generation=_previewGeneration;
        try
        {
            int first=PageAt(PreviewScroll.VerticalOffset),last=PageAt(PreviewScroll.VerticalOffset+PreviewScroll.ViewportHeight);
            // The primary range is the visible pages plus one neighbour on each side. Images
            // outside it are released.
            int primaryFirst=Math.Max(0,first-1),primaryLast=Math.Min(_slots.Count-1,last+1);
            for(int i=0;i<_slots.Count;i++)if(i<primaryFirst||i>primaryLast)_slots[i].Image.Source=null;
            // Visible pages come first, then the neighbours. Pages marked Failed are skipped, so a
            // broken page is not retried on every tick.
            int target=Enumerable.Range(first,last-first+1).Concat(Enumerable.Range(primaryFirst,primaryLast-primaryFirst+1)).FirstOrDefault(i=>_slots[i].Image.Source==null&&!_slots[i].Failed,-1);
            if(target<0)return;
            var slot=_slots[target];
            try
            {
                // Keeps the pixel total of the primary range near 48 million. Three 800×1000 slots
                // give sqrt(48e6/2.4e6) ≈ 4.47, so a screen scale of 1.5 stays. More pages or
                // higher zoom push the scale below screen DPI.
                double resolutionCap=Math.Sqrt(48_000_000/Math.Max(1,(primaryLast-primaryFirst+1)*slot.Image.Width*slot.Image.Height));
                double dpi=Math.Min(VisualTreeHelper.GetDpi(this).DpiScaleX,resolutionCap);
                var page=await _preview.RenderAsync(target,_displayZoom,1,1,dpi);
                // The rendered image is dropped if the layout changed while it was being produced.
                if(!_closed&&_active&&generation==_previewGeneration&&!_layoutPending)
                    slot.Image.Source=page.Image;
            }
            catch(Exception ex)
            {
                if(!_closed&&generation==_previewGeneration)
                {
                    // Failed stops retries, and the grey background and tooltip show the error on
                    // the page itself.
                    slot.Failed=true;slot.Container.Background=Brushes.LightGray;slot.Container.ToolTip=ex.Message;
                    SetStatus($"Seite {target+1}: {ex.Message}");
                }
            }
            // Schedules the next missing page.
            if(!_closed&&generation==_previewGeneration)ScheduleRender();
        }
        finally
        {
            if(_closed)_preview.Dispose();
            _previewGate.Release();
        }
    }

    void PreviousPage_Click(object sender,RoutedEventArgs e)=>GoPage(_pageIndex-1);
    void NextPage_Click(object sender,RoutedEventArgs e)=>GoPage(_pageIndex+1);

    void PageNumber_KeyDown(object sender,KeyEventArgs e)
    {
        if(e.Key is Key.Up or Key.Down)
        {
            // Up moves to the next page and Down to the previous one. The text is set here because
            // UpdateControls leaves the box alone while it has keyboard focus.
            GoPage(_pageIndex+(e.Key==Key.Up?1:-1));PageNumber.Text=(_pageIndex+1).ToString();e.Handled=true;return;
        }
        if(e.Key!=Key.Enter)return;
        // Non-numeric or out-of-range input is ignored, and the box reverts to the current page.
        if(int.TryParse(PageNumber.Text,out int page)&&page>=1&&page<=_pageCount)GoPage(page-1);
        PageNumber.Text=_pageCount>0?(_pageIndex+1).ToString():"";e.Handled=true;
    }

    void GoPage(int index)
    {
        if(_pageCount==0)return;
        // The page is clamped to the valid range, and the view scrolls to the top of that slot.
        _pageIndex=Math.Clamp(index,0,_pageCount-1);
        if(_slots.Count>_pageIndex)PreviewScroll.ScrollToVerticalOffset(_slots[_pageIndex].Top);
        UpdateControls();
        ScheduleRender();
    }

    void ZoomOut_Click(object sender,RoutedEventArgs e)=>ChangeZoom(0.8);
    void ZoomIn_Click(object sender,RoutedEventArgs e)=>ChangeZoom(1.25);
    void ChangeZoom(double factor)
    {
        if(_pageCount==0)return;
        // From a fit mode (0 or -1), zooming starts from the fit factor shown, so fit 0.625 zoomed
        // in becomes 0.78125. The result is kept between 10 % and 400 %.
        if(_zoom<=0)_zoom=_fitFactor;
        _zoom=Math.Clamp(_zoom*factor,0.10,4.0);UpdateControls();_=RequestPreviewAsync();
    }

    void Fit_Click(object sender,RoutedEventArgs e)
    {
        // Zero selects fit-page mode.
        _zoom=0;UpdateControls();_=RequestPreviewAsync();
    }

    void PreviewScroll_SizeChanged(object sender,SizeChangedEventArgs e)
    {
        // Only the fit modes depend on the viewport size. Restarting the timer delays the rebuild
        // until resizing pauses.
        if(!_ready||_closed||!_active||_zoom>0||_previewPath==null)return;
        _resizeTimer.Stop();_resizeTimer.Start();
    }

    /// <summary>
    /// Returns null for an unusable name, otherwise the name with .pdf. Rejected are empty names,
    /// names over 240 characters, invalid characters, a trailing dot or space, and reserved device
    /// names checked before the first dot, so "nul.txt" fails. " Report.PDF " becomes "Report.pdf".
    /// </summary>
    static string? NormalizeOutputName(string raw)
    {
        string name=raw.Trim();
        if(name.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase))name=name[..^4].TrimEnd();
        if(name.Length==0||name.Length>240||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||name.EndsWith('.')||name.EndsWith(' '))return null;
        if(System.Text.RegularExpressions.Regex.IsMatch(name.Split('.')[0].TrimEnd(),@"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])$",System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return null;
        return name+".pdf";
    }

    async void Merge_Click(object sender,RoutedEventArgs e)
    {
        // A merge needs at least two files.
        if(_busy||Files.Count<2)return;
        string? outputName=NormalizeOutputName(OutputName.Text);
        if(outputName==null){SetStatus("Bitte einen gültigen Ausgabenamen eingeben.");return;}
        var dialog=new SaveFileDialog
        {
            Title="Zusammengeführte PDF speichern (neue Datei)",
            Filter="PDF-Dateien (*.pdf)|*.pdf",
            DefaultExt=".pdf",
            AddExtension=true,
            FileName=outputName,
            InitialDirectory=Files[0].DirectoryPath,
            OverwritePrompt=false,
            CheckPathExists=true
        };
        if(dialog.ShowDialog(Host)!=true)return;
        // The dialog's overwrite prompt is off because any existing file or folder with that name
        // is refused here outright.
        if(File.Exists(dialog.FileName)||Directory.Exists(dialog.FileName))
        {
            DesignDialog.Show(Host,"Diese Datei existiert bereits. Originale und bestehende PDFs werden nicht überschrieben. Bitte einen anderen Ordner oder Namen auswählen.","Datei bereits vorhanden",MessageBoxButton.OK,MessageBoxImage.Warning,MessageBoxResult.OK,"Statisch exportieren");
            return;
        }
        // Paths are copied before the merge, so later list changes do not affect it.
        string[] sources=[.. Files.Select(f=>f.FullPath)];
        _busy=true;UpdateControls();MergeProgressBar.Value=0;MergeProgressBar.Maximum=sources.Length;MergeProgressBar.Visibility=Visibility.Visible;SetStatus(L.T("PDFs werden zusammengeführt …"));
        // Reports arriving after _busy is cleared are ignored.
        var progress=new Progress<MergeProgress>(p=>{if(!_busy)return;MergeProgressBar.Value=p.CompletedFiles;SetStatus($"{p.CompletedFiles}/{p.TotalFiles}: {p.FileName}");});
        string? mergedPath=null;
        try
        {
            MergeResult result;
            try
            {
                result=await Task.Run(()=>_mergeService.Merge(sources,dialog.FileName,progress));
            }
            catch(Exception ex) when(ex is PdfInteractiveFormException || ex.InnerException is PdfInteractiveFormException)
            {
                // Sources with a static page count above zero are the ones to convert. If there
                // are none, the original exception goes to the outer handler.
                var forms=await Task.Run(()=>sources.Select(p=>(Path:p,Pages:PdfFormGuard.StaticPageCount(p))).Where(x=>x.Pages>0).ToArray());
                if(forms.Length==0)throw;
                if(DesignDialog.Show(Host,"Diese PDFs enthalten Formularfelder:\n"+string.Join("\n",forms.Select(x=>Path.GetFileName(x.Path)))+"\n\nNur diese Dateien als statische Bild-PDF übernehmen? Formularfelder, Textsuche und digitale Signaturen dieser Dateien gehen verloren. Andere PDFs bleiben unverändert. Sichtbare Werte anschließend prüfen.","Formulare statisch zusammenführen",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No,"Statisch exportieren")!=MessageBoxResult.Yes)
                {SetStatus(L.T("Zusammenführen abgebrochen."));return;}
                // The converted copies go to a unique temporary folder that is always deleted
                // afterwards, and deletion errors are ignored.
                string folder=Path.Combine(Path.GetTempPath(),"lormeVel-merge-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
                try
                {
                    var converted=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                    foreach(var item in forms)
                    {
                        string dest=Path.Combine(folder,Guid.NewGuid().ToString("N")+".pdf");
                        await PdfStaticExportService.ExportAsync(item.Path,dest,[.. Enumerable.Range(1,item.Pages)],item.Pages,false,n=>SetStatus($"{Path.GetFileName(item.Path)}: Seite {n} …"));
                        converted[item.Path]=dest;
                    }
                    // Each source is replaced by its converted copy when one exists, keeping the
                    // original order. Lookup ignores case.
                    string[] inputs=[.. sources.Select(p=>converted.TryGetValue(p,out string? safe)?safe:p)];
                    result=await Task.Run(()=>_mergeService.Merge(inputs,dialog.FileName,progress));
                }
                finally{try{Directory.Delete(folder,true);}catch{}}
            }
            _lastOutput=result.OutputPath;SetStatus($"Gespeichert: {result.OutputPath} • {result.PageCount} Seiten");mergedPath=result.OutputPath;
        }
        catch(Exception ex)
        {
            SetStatus("Zusammenführen fehlgeschlagen: "+ex.Message);
            DesignDialog.Show(Host,ex.Message,"PDF konnte nicht erstellt werden",MessageBoxButton.OK,MessageBoxImage.Error,MessageBoxResult.OK,"Statisch exportieren");
        }
        finally{_busy=false;MergeProgressBar.Visibility=Visibility.Collapsed;UpdateControls();}
        // Runs after the finally block, so the controls are already re-enabled.
        if(mergedPath!=null)Host.OpenExportResults([mergedPath]);
    }

    void SetStatus(string text)
    {StatusLabel.Text=L.T(text);}
    void UpdateControls()
    {
        if(!_ready||_closed)return;
        int index=FileList.SelectedIndex;FileList.IsEnabled=AddButton.IsEnabled=OutputName.IsEnabled=!_busy;UpButton.IsEnabled=!_busy&&index>0;
        DownButton.IsEnabled=!_busy&&index>=0&&index<Files.Count-1;RemoveButton.IsEnabled=!_busy&&index>=0;
        ClearButton.IsEnabled=FirstNameButton.IsEnabled=!_busy&&Files.Count>0;MergeButton.IsEnabled=!_busy&&Files.Count>=2&&NormalizeOutputName(OutputName.Text)!=null;OpenButton.IsEnabled=MergeToolButton.IsEnabled=!_busy;
        PrintButton.IsEnabled=SplitToolButton.IsEnabled=ExtractButton.IsEnabled=SeparateButton.IsEnabled=!_busy&&_pageCount>0;
        SplitName.IsEnabled=PageSelection.IsEnabled=!_busy;
        ActualSizeButton.IsEnabled=FitWidthButton.IsEnabled=_pageCount>0&&!_busy;
        PreviousPageButton.IsEnabled=_pageCount>0&&_pageIndex>0;
        NextPageButton.IsEnabled=_pageCount>0&&_pageIndex<_pageCount-1;
        PageNumber.IsEnabled=ZoomInButton.IsEnabled=ZoomOutButton.IsEnabled=FitButton.IsEnabled=_pageCount>0;
        // The page box is not overwritten while the user is typing in it.
        if(!PageNumber.IsKeyboardFocused)PageNumber.Text=_pageCount>0?(_pageIndex+1).ToString():"";PageTotal.Text=_pageCount>0?$"/ {_pageCount}":"/ –";
        // Shows an explicit zoom, or in fit modes the scale actually applied.
        ZoomLabel.Text=_pageCount>0?$"{(_zoom>0?_zoom:_displayZoom):P0}":"–";
        // Zero marks fit-page as active and a negative zoom marks fit-width.
        FitButton.Tag=_pageCount>0&&_zoom==0?"Active":null;FitWidthButton.Tag=_pageCount>0&&_zoom<0?"Active":null;
        UpdateEditingControls();
        Host?.RefreshTab(this);CommandManager.InvalidateRequerySuggested();
    }

    internal void ChooseReaderFile()
    {
        if(_busy)return;var dialog=new OpenFileDialog{Filter="PDF und Projekte (*.pdf;*.aipdf)|*.pdf;*.aipdf|PDF-Dateien (*.pdf)|*.pdf|Bearbeitungsprojekte (*.aipdf)|*.aipdf",CheckFileExists=true,Multiselect=true};
        if(dialog.ShowDialog(Host)==true)OpenPaths(dialog.FileNames);
    }
    void OpenPaths(IEnumerable<string> paths)
    {
        Host.OpenFiles(paths,false);
    }

    void SetTool(Tool tool)
    {
        // Tools cannot open while edits exist. Closing with Select is always allowed.
        if(tool!=Tool.Select&&HasEdits)return;
        _tool=tool;
        if(tool != Tool.Select) SetMode(ReaderMode.Select);
        ToolPanel.Visibility=tool==Tool.Select?Visibility.Collapsed:Visibility.Visible;MergePanel.Visibility=tool==Tool.Merge?Visibility.Visible:Visibility.Collapsed;SplitPanel.Visibility=tool==Tool.Split?Visibility.Visible:Visibility.Collapsed;
        ToolTitle.Text=tool==Tool.Merge?"Zusammenführen":"Seiten exportieren";
        MergeToolButton.Tag=tool==Tool.Merge?"Active":null;SplitToolButton.Tag=tool==Tool.Split?"Active":null;
        UpdateControls();
    }
    void MergeTool_Click(object sender,RoutedEventArgs e)
    {
        if(_busy||HasEdits)return;
        // Clicking while the merge tool is open closes it. In a merge workspace or an empty view
        // the merge starts here, otherwise the host opens a separate workspace for this file.
        if(_tool==Tool.Merge)SetTool(Tool.Select);
        else if(_mergeWorkspace||IsEmpty)StartMerge(_previewPath);
        else Host.OpenMergeWorkspace(_previewPath);
    }
    void SplitTool_Click(object sender,RoutedEventArgs e){if(!_busy&&!HasEdits&&_pageCount>0)SetTool(_tool==Tool.Split?Tool.Select:Tool.Split);}
    void CloseTool_Click(object sender,RoutedEventArgs e){if(!_busy)SetTool(Tool.Select);}
    /// <summary>
    /// 1.0 shows pages at actual size, and -1 selects fit-width mode.
    /// </summary>
    void ActualSize_Click(object sender,RoutedEventArgs e){_zoom=1.0;UpdateControls();_=RequestPreviewAsync();}
    void FitWidth_Click(object sender,RoutedEventArgs e){_zoom=-1.0;UpdateControls();_=RequestPreviewAsync();}
}
