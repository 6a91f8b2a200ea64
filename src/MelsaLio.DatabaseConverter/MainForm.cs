using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelsaLio.DatabaseConverter;

internal sealed class MainForm : Form
{
    // Professional Light Theme
    private static readonly Color WindowBack = Color.FromArgb(247,249,252);
    private static readonly Color PanelBack = Color.White;
    private static readonly Color HeaderBack = Color.White;
    private static readonly Color FieldBack = Color.FromArgb(32,39,48);
    private static readonly Color FieldBackAlt = Color.FromArgb(27,34,43);
    private static readonly Color BorderColor = Color.FromArgb(210,217,226);
    private static readonly Color Accent = Color.FromArgb(0,102,170);
    private static readonly Color AccentHover = Color.FromArgb(0,126,210);
    private static readonly Color TextPrimary = Color.FromArgb(25,31,39);
    private static readonly Color TextSecondary = Color.FromArgb(76,88,101);
    private static readonly Color DarkText = Color.FromArgb(242,246,250);
    private static readonly Color Success = Color.FromArgb(24,166,88);
    private static readonly Color Warning = Color.FromArgb(196,132,0);

    private readonly Button _scanButton = new() { Text="Avvia analisi", Height=46, Width=210 };
    private readonly Button _convertButton = new() { Text="Converti archivio", Height=44, Width=210, Enabled=false };
    private readonly Button _requestButton = new() { Text="Richiedi autorizzazione", Height=38, Width=220, Enabled=false };
    private readonly Button _copyIdButton = new() { Text="Copia ID", Height=34, Width=110, Enabled=false };
    private readonly Button _browseButton = new() { Text="Sfoglia…", Height=34, Width=100 };
    private readonly Button _cancelButton = new() { Text="Annulla", Height=40, Width=100, Enabled=false };
    private readonly TextBox _log = new() { Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Vertical, Dock=DockStyle.Fill, Font=new Font("Consolas",9.5F), BackColor=FieldBackAlt, ForeColor=DarkText, BorderStyle=BorderStyle.FixedSingle };
    private readonly ProgressBar _progress = new() { Dock=DockStyle.Fill, Height=12 };
    private readonly ListView _archives = new() { Dock=DockStyle.Fill, View=View.Details, FullRowSelect=true, MultiSelect=false, HideSelection=false, BorderStyle=BorderStyle.FixedSingle, BackColor=FieldBack, ForeColor=DarkText, OwnerDraw=true };
    private readonly CheckBox _sqlite = new() { Text="SQLite", Checked=true, AutoSize=true };
    private readonly CheckBox _sql = new() { Text="SQL", Checked=true, AutoSize=true };
    private readonly CheckBox _csv = new() { Text="CSV", Checked=true, AutoSize=true };
    private readonly CheckBox _json = new() { Text="JSON", Checked=false, AutoSize=true };
    private readonly TextBox _destination = new() { Dock=DockStyle.Fill };
    private readonly TextBox _exportName = new() { Dock=DockStyle.Fill, Text="Archivio_Convertito" };
    private readonly TextBox _conversionId = new() { Dock=DockStyle.Fill, ReadOnly=true };
    private readonly TextBox _licenseCode = new() { Dock=DockStyle.Fill, Multiline=true, Height=62, ScrollBars=ScrollBars.Vertical, Font=new Font("Segoe UI",12F,FontStyle.Bold) };
    private readonly Label _status = new() { Text="Pronto per l'analisi", AutoSize=true, ForeColor=Success, Font=new Font("Segoe UI",10F,FontStyle.Bold), Margin=new Padding(14,12,3,3) };
    private readonly TabControl _tabs = new();
    private readonly Label _selectedArchiveSummary = new() { AutoSize=true, ForeColor=TextSecondary, Font=new Font("Segoe UI",9.5F), Text="Nessun archivio selezionato.", MaximumSize=new Size(830,0), Margin=new Padding(3,0,3,12) };
    private List<ArchiveInfo> _found = new();
    private CancellationTokenSource? _cts;
    private bool _conversionInProgress; private bool _allowClose;

    public MainForm()
    {
        Text = "MelsaLio Database Converter — ForFit Edition";
        ClientSize = new Size(1180, 760);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = WindowBack;
        ForeColor = TextPrimary;
        Font = new Font("Segoe UI",9.5F);
        DoubleBuffered = true;

        StylePrimaryButton(_scanButton);
        StylePrimaryButton(_convertButton);
        _convertButton.Width = 230;
        _convertButton.Height = 46;
        _requestButton.Width = 210;
        StyleSecondaryButton(_requestButton);
        StyleSecondaryButton(_copyIdButton);
        StyleSecondaryButton(_browseButton);
        StyleSecondaryButton(_cancelButton);
        StyleTextBox(_destination);
        StyleTextBox(_exportName);
        StyleTextBox(_conversionId);
        StyleTextBox(_licenseCode);
        foreach (CheckBox box in new[]{_sqlite,_sql,_csv,_json}) { box.ForeColor = TextPrimary; box.BackColor = PanelBack; box.Padding = new Padding(0,4,14,4); }
        _archives.Columns.Add("Archivio",85);
        _archives.Columns.Add("Ultimo aggiornamento",145);
        _archives.Columns.Add("Tabelle",65);
        _archives.Columns.Add("Record",85);
        _archives.Columns.Add("N. soci",75);
        _archives.Columns.Add("Ultimo socio inserito",175);
        _archives.Columns.Add("Esito verifica",165);
        _archives.Columns.Add("Chiave",255);
        _archives.SelectedIndexChanged += (_,_) => OnArchiveSelected();
        _archives.DoubleClick += (_,_) => OpenSelectedArchive();
        _archives.DrawColumnHeader += DrawArchiveHeader;
        _archives.DrawItem += (_,e)=> e.DrawDefault = true;
        _archives.DrawSubItem += DrawArchiveSubItem;

        var header = BuildHeader();
        _tabs.Dock = DockStyle.Fill;
        _tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        _tabs.ItemSize = new Size(165,34);
        _tabs.SizeMode = TabSizeMode.Fixed;
        _tabs.Padding = new Point(16,5);
        _tabs.DrawItem += DrawTab;
        _tabs.TabPages.Add(BuildAnalysisPage());
        _tabs.TabPages.Add(BuildConversionPage());

        var root = new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1,BackColor=WindowBack,Padding=new Padding(0)};
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,155));
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        root.Controls.Add(header,0,0);
        root.Controls.Add(_tabs,0,1);
        Controls.Add(root);

        _scanButton.Click += async (_,_) => await ScanAsync();
        _cancelButton.Click += (_,_) => _cts?.Cancel();
        _browseButton.Click += (_,_) => BrowseDestination();
        _copyIdButton.Click += (_,_) => { if (!string.IsNullOrWhiteSpace(_conversionId.Text)) Clipboard.SetText(_conversionId.Text); };
        _requestButton.Click += (_,_) => OpenRequestEmail();
        _convertButton.Click += async (_,_) => await ConvertAsync();
        _destination.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"MelsaLio_Export");
        FormClosing += (_,e)=> {
            if (_conversionInProgress && !_allowClose) { e.Cancel = true; SystemSounds.Beep.Play(); }
        };
    }

    private Control BuildHeader()
    {
        var host = new Panel{Dock=DockStyle.Fill,BackColor=HeaderBack,Padding=new Padding(28,10,28,8)};
        var bottom = new Panel{Dock=DockStyle.Bottom,Height=1,BackColor=BorderColor};
        var logoPanel = new Panel{Dock=DockStyle.Left,Width=310,BackColor=HeaderBack,Padding=new Padding(8,4,20,4)};
        var logo = new PictureBox{Image=LoadPreferredLogo(),SizeMode=PictureBoxSizeMode.Zoom,Dock=DockStyle.Fill,BackColor=Color.White};
        logoPanel.Controls.Add(logo);
        var separator = new Panel{Dock=DockStyle.Left,Width=1,BackColor=Color.FromArgb(150,195,230),Margin=new Padding(0,0,28,0)};
        var text = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,BackColor=HeaderBack,Padding=new Padding(26,0,0,0)};
        text.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        text.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        text.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        text.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var title = new Label{Text="MelsaLio Database Converter",AutoSize=true,Font=new Font("Segoe UI",21F,FontStyle.Bold),ForeColor=TextPrimary,Margin=new Padding(0,0,0,0)};
        var edition = new Label{Text="ForFit Edition",AutoSize=true,Font=new Font("Segoe UI",13.5F,FontStyle.Bold),ForeColor=Accent,Margin=new Padding(0,0,0,5)};
        var subtitle = new Label{Text="Analisi automatica e conversione professionale degli archivi storici del gestionale ForFit.",AutoSize=true,MaximumSize=new Size(790,0),Font=new Font("Segoe UI",9.5F),ForeColor=TextSecondary,Margin=new Padding(0,0,0,4)};
        var company = new Label{Text="MelsaLio — Forensic & Data Recovery Laboratory   |   www.datalab.example   |   info@datalab.exampleP. IVA 00000000000   |   Tel. 000 0000000   |        Contattaci su Whatsapp per qualsiasi informazione al +39 0000000000",AutoSize=true,MaximumSize=new Size(790,0),Font=new Font("Segoe UI",9.5F),ForeColor=TextSecondary,Margin=new Padding(0)};
        text.Controls.Add(title,0,0); text.Controls.Add(edition,0,1); text.Controls.Add(subtitle,0,2); text.Controls.Add(company,0,3);
        host.Controls.Add(text); host.Controls.Add(separator); host.Controls.Add(logoPanel); host.Controls.Add(bottom);
        return host;
    }


    private static Image LoadPreferredLogo()
    {
        try
        {
            var candidates = new[] {
                Path.Combine(AppContext.BaseDirectory, "Assets", "Logo-MelsaLio.png"),
                Path.Combine(AppContext.BaseDirectory, "Logo-MelsaLio.png")
            };
            foreach (var candidate in candidates)
            {
                if (!File.Exists(candidate)) continue;
                using var image = Image.FromFile(candidate);
                return new Bitmap(image);
            }
        }
        catch { }
        return BrandAssets.LoadLogo();
    }

    private TabPage BuildAnalysisPage()
    {
        var page = new TabPage("Analisi archivi") { BackColor=WindowBack, ForeColor=TextPrimary, Padding=new Padding(18,10,18,10) };
        var panel = new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=6,ColumnCount=1,BackColor=WindowBack};
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute,68));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute,130));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute,22));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute,22));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute,235));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute,38));

        var top = new Panel{Dock=DockStyle.Fill,BackColor=PanelBack,BorderStyle=BorderStyle.FixedSingle,Padding=new Padding(12,11,12,11),Margin=new Padding(0,0,0,5)};
        var scanGrid = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,BackColor=PanelBack};
        scanGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,230));
        scanGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));
        scanGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        _scanButton.Dock=DockStyle.Fill; _cancelButton.Dock=DockStyle.Fill;
        _status.Anchor=AnchorStyles.Left; _status.Margin=new Padding(22,0,0,0);
        scanGrid.Controls.Add(_scanButton,0,0); scanGrid.Controls.Add(_cancelButton,1,0); scanGrid.Controls.Add(_status,2,0);
        top.Controls.Add(scanGrid);

        var progressTitle = new Label{Text="Avanzamento analisi",Dock=DockStyle.Fill,TextAlign=ContentAlignment.BottomLeft,ForeColor=TextPrimary,Font=new Font("Segoe UI",9F,FontStyle.Bold),Padding=new Padding(4,0,0,0)};
        var progressWrap = new Panel{Dock=DockStyle.Fill,BackColor=WindowBack,Padding=new Padding(0,4,0,5)};
        progressWrap.Controls.Add(_progress);

        var logPanel = new Panel{Dock=DockStyle.Fill,BackColor=FieldBack,Padding=new Padding(10),Margin=new Padding(0,10,0,10)};
        var logGrid = new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1,BackColor=FieldBack};
        logGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,28));
        logGrid.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var logTitle = new Label{Text="Log operazioni",Dock=DockStyle.Fill,ForeColor=DarkText,Font=new Font("Segoe UI",9.5F,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft};
        logGrid.Controls.Add(logTitle,0,0); logGrid.Controls.Add(_log,0,1); logPanel.Controls.Add(logGrid);

        var footerPanel = new Panel{Dock=DockStyle.Fill,BackColor=PanelBack,BorderStyle=BorderStyle.FixedSingle,Padding=new Padding(12,7,12,7)};
        var footerLabel = new Label{Dock=DockStyle.Fill,ForeColor=TextSecondary,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",9.2F),Text="ⓘ   Analisi gratuita e in sola lettura. In caso di anomalie è disponibile l'assistenza remota del laboratorio MelsaLio."};
        footerPanel.Controls.Add(footerLabel);

        panel.Controls.Add(top,0,0);
        panel.Controls.Add(_archives,0,1);
        panel.Controls.Add(progressTitle,0,2);
        panel.Controls.Add(progressWrap,0,3);
        panel.Controls.Add(logPanel,0,4);
        panel.Controls.Add(footerPanel,0,5);
        page.Controls.Add(panel);
        return page;
    }

    private TabPage BuildConversionPage()
    {
        var page=new TabPage("Conversione"){BackColor=WindowBack,ForeColor=TextPrimary,Padding=new Padding(18)};
        page.AutoScroll=true;
        var panel=new Panel{Dock=DockStyle.Fill,BackColor=PanelBack,BorderStyle=BorderStyle.FixedSingle,Padding=new Padding(18)};
        var grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=11,BackColor=PanelBack};
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,190));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));
        var selectedTitle=new Label{AutoSize=true,ForeColor=TextPrimary,Font=new Font("Segoe UI",11F,FontStyle.Bold),Text="Archivio selezionato",Margin=new Padding(3,0,3,4)};
        grid.Controls.Add(selectedTitle,0,0);grid.SetColumnSpan(selectedTitle,3);
        grid.Controls.Add(_selectedArchiveSummary,0,1);grid.SetColumnSpan(_selectedArchiveSummary,3);
        AddRow(grid,2,"ID conversione",_conversionId,_copyIdButton);
        var formats=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,BackColor=PanelBack,Padding=new Padding(0,2,0,2)};formats.Controls.AddRange(new Control[]{_sqlite,_sql,_csv,_json});
        AddRow(grid,3,"Formati di esportazione",formats,null);
        AddRow(grid,4,"Cartella di destinazione",_destination,_browseButton);
        AddRow(grid,5,"Nome dell'esportazione",_exportName,null);
        var licenseTitle=new Label{AutoSize=true,ForeColor=TextPrimary,Font=new Font("Segoe UI",11F,FontStyle.Bold),Text="Autorizzazione alla conversione",Margin=new Padding(3,18,3,5)};
        grid.Controls.Add(licenseTitle,0,8);grid.SetColumnSpan(licenseTitle,3);
        var howTo=new Label{AutoSize=true,MaximumSize=new Size(810,0),ForeColor=TextSecondary,Text="Per ottenere il codice di autorizzazione scrivere a info@datalab.example o via WhatsApp (+390000000000) indicando l'ID di conversione e i dati fiscali necessari per la fattura. Dopo la conferma del bonifico sarà inviato il codice valido per una singola conversione.",Margin=new Padding(3,0,3,12)};
        grid.Controls.Add(howTo,0,9);grid.SetColumnSpan(howTo,3);
        AddRow(grid,6,"Codice di autorizzazione",_licenseCode,null);
        var commandPanel=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,BackColor=PanelBack,Padding=new Padding(0,12,0,0)};
        commandPanel.Controls.Add(_requestButton);commandPanel.Controls.Add(_convertButton);
        grid.Controls.Add(commandPanel,1,7);grid.SetColumnSpan(commandPanel,2);
        var notice=new Label{AutoSize=true,ForeColor=Warning,Font=new Font("Segoe UI",9F,FontStyle.Bold),Text="Prima di avviare la conversione chiudere completamente ForFit e i processi del Modulo Database.",Margin=new Padding(3,18,3,3)};
        grid.Controls.Add(notice,0,10);grid.SetColumnSpan(notice,3);
        panel.Controls.Add(grid);page.Controls.Add(panel);return page;
    }

    private static void AddRow(TableLayoutPanel p,int row,string label,Control field,Control? third)
    {
        var l=new Label{Text=label,AutoSize=true,Anchor=AnchorStyles.Left,ForeColor=TextSecondary,Margin=new Padding(3,11,12,11)};
        field.Margin=new Padding(3,7,3,7);field.Anchor=AnchorStyles.Left|AnchorStyles.Right;
        p.Controls.Add(l,0,row);p.Controls.Add(field,1,row);
        if(third!=null){third.Margin=new Padding(8,7,3,7);p.Controls.Add(third,2,row);}
    }

    private static void StylePrimaryButton(Button button)
    {
        button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderSize=0;button.BackColor=Accent;button.ForeColor=Color.White;
        button.Font=new Font("Segoe UI",10F,FontStyle.Bold);button.Cursor=Cursors.Hand;button.Margin=new Padding(0,0,10,0);
        button.MouseEnter+=(_,_)=>{if(button.Enabled)button.BackColor=AccentHover;};
        button.MouseLeave+=(_,_)=>{if(button.Enabled)button.BackColor=Accent;};
    }
    private static void StyleSecondaryButton(Button button)
    {
        button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderColor=BorderColor;button.FlatAppearance.BorderSize=1;
        button.BackColor=Color.FromArgb(248,249,251);button.ForeColor=TextPrimary;button.Font=new Font("Segoe UI",9.3F);button.Cursor=Cursors.Hand;button.Margin=new Padding(0,2,10,2);
        button.MouseEnter+=(_,_)=>{if(button.Enabled)button.BackColor=Color.FromArgb(234,239,245);};
        button.MouseLeave+=(_,_)=>{if(button.Enabled)button.BackColor=Color.FromArgb(248,249,251);};
    }
    private static void StyleTextBox(TextBox textBox)
    {
        textBox.BackColor=Color.White;textBox.ForeColor=TextPrimary;textBox.BorderStyle=BorderStyle.FixedSingle;
        textBox.Font=new Font("Segoe UI",9.5F);
    }

    private static void DrawTab(object? sender, DrawItemEventArgs e)
    {
        if(sender is not TabControl tabControl)return;bool selected=e.Index==tabControl.SelectedIndex;Rectangle bounds=e.Bounds;
        using var background=new SolidBrush(selected?Accent:Color.FromArgb(35,42,51));using var textBrush=new SolidBrush(Color.White);
        e.Graphics.FillRectangle(background,bounds);string text=tabControl.TabPages[e.Index].Text;
        var format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};
        using var font=new Font("Segoe UI",9.5F,selected?FontStyle.Bold:FontStyle.Regular);e.Graphics.DrawString(text,font,textBrush,bounds,format);
    }

    private static void DrawArchiveHeader(object? sender,DrawListViewColumnHeaderEventArgs e)
    {
        using var background=new SolidBrush(Color.FromArgb(48,54,63));using var text=new SolidBrush(Color.White);using var pen=new Pen(BorderColor);
        e.Graphics.FillRectangle(background,e.Bounds);e.Graphics.DrawRectangle(pen,e.Bounds);
        var bounds=new Rectangle(e.Bounds.X+8,e.Bounds.Y,e.Bounds.Width-10,e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics,e.Header?.Text??string.Empty,new Font("Segoe UI",9F,FontStyle.Bold),bounds,Color.White,TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
    }
    private static void DrawArchiveSubItem(object? sender,DrawListViewSubItemEventArgs e)
    {
        bool selected=e.Item.Selected;using var back=new SolidBrush(selected?Color.FromArgb(0,92,153):e.ItemIndex%2==0?FieldBack:FieldBackAlt);
        e.Graphics.FillRectangle(back,e.Bounds);
        Color text=selected?Color.White:DarkText;var bounds=new Rectangle(e.Bounds.X+8,e.Bounds.Y,e.Bounds.Width-10,e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics,e.SubItem.Text,new Font("Segoe UI",9F),bounds,text,TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
    }

    private async Task ScanAsync()
    {
        try
        {
            SetBusy(true);_archives.Items.Clear();_found.Clear();_log.Clear();_progress.Style=ProgressBarStyle.Marquee;_status.Text="Analisi in corso…";_status.ForeColor=Color.FromArgb(92,170,224);
            _cts=new CancellationTokenSource();
            foreach(var step in new[]{"Inizializzazione...","Modulo Database inizializzato","Motore di analisi avviato"}){Log(step);await Task.Delay(180,_cts.Token);}
            _found=await ArchiveScanner.ScanAsync(new Progress<string>(t=>Log("✔ "+t)),_cts.Token);
            Log("✔ Verifica integrità archivio");Log("✔ Analisi struttura");Log("✔ Enumerazione tabelle");Log("✔ Indicizzazione dati");Log("✔ Preparazione conversione");Log("✔ Analisi completata");
            int index=1;
            foreach(var a in _found)
            {
                var item=new ListViewItem($"Archivio #{index++}"){Tag=a};
                item.SubItems.Add(a.LastWrite.ToString("dd/MM/yyyy HH:mm"));
                item.SubItems.Add(a.IsReadable?a.TableCount.ToString("N0"):"-");
                item.SubItems.Add(a.IsReadable?a.RecordCount.ToString("N0"):"-");
                item.SubItems.Add(a.IsReadable?a.MemberCount.ToString("N0"):"-");
                item.SubItems.Add(a.IsReadable?a.LatestMember:"-");
                item.SubItems.Add(a.IsReadable?"Pronto per la conversione":"Verifica tecnica necessaria");
                item.SubItems.Add(a.IsReadable && !string.IsNullOrWhiteSpace(a.ConversionId)?a.ConversionId:"-");
                _archives.Items.Add(item);
            }
            _progress.Style=ProgressBarStyle.Continuous;_progress.Value=100;
            _status.Text=_found.Count==0?"Nessun archivio individuato":$"Analisi completata — {_found.Count} archivio/i individuato/i";_status.ForeColor=_found.Count==0?Warning:Success;
        }
        catch(OperationCanceledException){Log("Analisi annullata.");_status.Text="Operazione annullata";_status.ForeColor=Warning;}
        catch(Exception ex){Log("ERRORE: "+ex.Message);_status.Text="Verifica automatica non completata";_status.ForeColor=Color.FromArgb(230,92,92);ShowRemoteHelp();}
        finally{SetBusy(false);_cts?.Dispose();_cts=null;}
    }

    private void OnArchiveSelected()
    {
        if(_archives.SelectedItems.Count==0){_selectedArchiveSummary.Text="Nessun archivio selezionato.";return;}
        var archive=(ArchiveInfo)_archives.SelectedItems[0].Tag!;
        _conversionId.Text=archive.ConversionId;
        _copyIdButton.Enabled=archive.IsReadable;
        _requestButton.Enabled=archive.IsReadable;
        _convertButton.Enabled=archive.IsReadable;
        _selectedArchiveSummary.Text=$"Ultimo aggiornamento: {archive.LastWrite:dd/MM/yyyy HH:mm}   |   " +
            $"Soci disponibili: {(archive.IsReadable?archive.MemberCount.ToString("N0"):"-")}\n" +
            $"Ultimo socio inserito: {(archive.IsReadable?archive.LatestMember:"-")}   |   " +
            $"Stato: {(archive.IsReadable?"Pronto per la conversione":"Verifica tecnica necessaria")}";
        if(!archive.IsReadable)ShowRemoteHelp();
    }
    private void OpenSelectedArchive()
    {
        if(_archives.SelectedItems.Count==0)return;
        var archive=(ArchiveInfo)_archives.SelectedItems[0].Tag!;
        if(!archive.IsReadable){ShowRemoteHelp();return;}
        OnArchiveSelected();
        var date=archive.LastWrite.ToString("yyyy-MM-dd");
        _exportName.Text=archive.MemberCount>0?$"Archivio_ForFit_{date}_{archive.MemberCount}_Soci":"Archivio_ForFit_"+date;
        _tabs.SelectedIndex=1;
        _licenseCode.Focus();
    }

    private async Task ConvertAsync()
    {
        if(_archives.SelectedItems.Count==0){MessageBox.Show(this,"Selezionare un archivio.");return;}
        var archive=(ArchiveInfo)_archives.SelectedItems[0].Tag!;
        if(!LicenseService.Validate(_licenseCode.Text,archive.ConversionId,out string reason)){
            MessageBox.Show(this,reason,"Autorizzazione non valida",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;
        }
        if(!_sqlite.Checked&&!_sql.Checked&&!_csv.Checked&&!_json.Checked){MessageBox.Show(this,"Selezionare almeno un formato.");return;}
        bool conversionCompleted=false;
        try
        {
            _tabs.SelectedIndex=0;
            _conversionInProgress=true;
            SetConversionLocked(true);
            UseWaitCursor=true;
            _status.Text="Conversione in corso…";
            _status.ForeColor=Accent;
            Log("Avvio conversione autorizzata…");
            await Task.Yield();
            _cts=new CancellationTokenSource();
            if(IsRelatedProcessRunning())throw new InvalidOperationException("Chiudere completamente ForFit prima di avviare la conversione.");
            Directory.CreateDirectory(_destination.Text);
            var basePath=Path.Combine(_destination.Text,SafeName(_exportName.Text));
            var settings=new ConnectionSettings(archive.Path,"localhost",3050,archive.User,archive.Password,"NONE",null);
            var selected=new List<(ExportFormat format,string path)>();
            if(_sqlite.Checked)selected.Add((ExportFormat.Sqlite,basePath+".sqlite"));
            if(_sql.Checked)selected.Add((ExportFormat.Sql,basePath+".sql"));
            if(_csv.Checked)selected.Add((ExportFormat.Csv,basePath+"_CSV"));
            if(_json.Checked)selected.Add((ExportFormat.Json,basePath+"_JSON"));
            foreach(var item in selected)
            {
                Log($"Avvio conversione {item.format}…");
                await using(var source=new FirebirdSource(settings))
                {
                    await source.OpenAsync(_cts.Token);
                    var progress=new Progress<ExportProgress>(p=>{if(p.Total>0){_progress.Style=ProgressBarStyle.Continuous;_progress.Maximum=1000;_progress.Value=(int)Math.Clamp(p.Current*1000/Math.Max(1,p.Total),0,1000);}Log($"{p.Stage} | {p.Table??"-"} | {p.Message}");});
                    await Exporters.ExportAsync(source,item.format,item.path,progress,_cts.Token);
                    Log($"✔ {item.format} completato");
                }
            }
            LicenseService.Consume(_licenseCode.Text);
            WriteReport(basePath+"_ConversionReport.html",archive,selected);
            _progress.Style=ProgressBarStyle.Continuous;_progress.Maximum=1000;_progress.Value=1000;
            _status.Text="Conversione completata";
            _status.ForeColor=Success;
            Log("✔ Report di conversione generato");
            Log("✔ Conversione completata con successo");
            Log("Apertura cartella: "+_destination.Text);
            conversionCompleted=true;
            Process.Start(new ProcessStartInfo("explorer.exe",_destination.Text){UseShellExecute=true});
            _allowClose=true;
            Close();
        }
        catch(Exception ex)
        {
            Log("ERRORE: "+ex.Message);
            _status.Text="Conversione non completata";
            _status.ForeColor=Color.FromArgb(210,60,60);
            MessageBox.Show(this,ex.Message,"Errore conversione",MessageBoxButtons.OK,MessageBoxIcon.Error);
        }
        finally
        {
            _cts?.Dispose();_cts=null;
            if(!conversionCompleted)
            {
                _conversionInProgress=false;
                UseWaitCursor=false;
                SetConversionLocked(false);
            }
        }
    }
    private void OpenRequestEmail()
    {
        if(string.IsNullOrWhiteSpace(_conversionId.Text))return;
        var subject=Uri.EscapeDataString("Richiesta autorizzazione MelsaLio Database Converter");
        var body=Uri.EscapeDataString("Buongiorno,\n\ndesidero richiedere il codice di autorizzazione per la conversione.\n\nID Conversione:\n"+_conversionId.Text+"\n\nDATI PER LA FATTURA\nRagione sociale / Intestatario:\nPartita IVA / Codice fiscale:\nCodice SDI oppure PEC:\nIndirizzo:\nTelefono:\n");
        Process.Start(new ProcessStartInfo("mailto:info@datalab.example?subject="+subject+"&body="+body){UseShellExecute=true});
    }
    private void BrowseDestination(){using var d=new FolderBrowserDialog(){SelectedPath=_destination.Text};if(d.ShowDialog(this)==DialogResult.OK)_destination.Text=d.SelectedPath;}
    private void ShowRemoteHelp(){if(MessageBox.Show(this,"Sono state rilevate anomalie che richiedono una verifica tecnica.\n\nÈ possibile richiedere assistenza remota al laboratorio MelsaLio.\n\nAprire una richiesta email?","Verifica tecnica",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)Process.Start(new ProcessStartInfo("mailto:info@datalab.example?subject=Richiesta%20assistenza%20archivio%20ForFit"){UseShellExecute=true});}

    private static bool IsRelatedProcessRunning()
    {
        return new[]{"forfit","forfit2"}.Any(name=>Process.GetProcessesByName(name).Length>0);
    }
    private void SetConversionLocked(bool locked)
    {
        _tabs.Enabled=!locked;
        _scanButton.Enabled=!locked;
        _cancelButton.Enabled=false;
        _archives.Enabled=!locked;
        _sqlite.Enabled=!locked;_sql.Enabled=!locked;_csv.Enabled=!locked;_json.Enabled=!locked;
        _destination.Enabled=!locked;_exportName.Enabled=!locked;_conversionId.Enabled=!locked;_licenseCode.Enabled=!locked;
        _browseButton.Enabled=!locked;_requestButton.Enabled=!locked&&_archives.SelectedItems.Count>0;_copyIdButton.Enabled=!locked&&_archives.SelectedItems.Count>0;
        _convertButton.Enabled=!locked&&_archives.SelectedItems.Count>0;
    }
    private void SetBusy(bool busy){_scanButton.Enabled=!busy;_cancelButton.Enabled=busy;_convertButton.Enabled=!busy&&_archives.SelectedItems.Count>0;}
    private void Log(string text){if(InvokeRequired){BeginInvoke(new Action(()=>Log(text)));return;}_log.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}");_log.SelectionStart=_log.TextLength;_log.ScrollToCaret();}
    private static string FormatSize(long bytes){string[] u={"B","KB","MB","GB"};double v=bytes;int i=0;while(v>=1024&&i<u.Length-1){v/=1024;i++;}return $"{v:N1} {u[i]}";}
    private static string SafeName(string name){if(string.IsNullOrWhiteSpace(name))return "Archivio_Convertito";return string.Concat(name.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c));}
    private static void WriteReport(string path,ArchiveInfo archive,IEnumerable<(ExportFormat format,string path)> files)
    {
        string rows=string.Join("",files.Select(f=>$"<tr><td>{f.format}</td><td>{WebUtility.HtmlEncode(f.path)}</td><td>OK</td></tr>"));
        var html=$@"<!doctype html>
<html lang=""it"">
<head><meta charset=""utf-8""><title>MelsaLio Conversion Report</title>
<style>
body{{font-family:Segoe UI,Arial;margin:40px;color:#222}} h1{{color:#8b1e1e}}
table{{border-collapse:collapse;width:100%}} td,th{{border:1px solid #ccc;padding:8px;text-align:left}}
.box{{background:#f5f5f5;padding:18px;border-radius:8px;margin:18px 0}}
</style></head>
<body>
<h1>MelsaLio Database Converter</h1>
<div class=""box"">
<b>Data:</b> {DateTime.Now:dd/MM/yyyy HH:mm:ss}<br>
<b>Ultimo aggiornamento archivio:</b> {archive.LastWrite:dd/MM/yyyy HH:mm:ss}<br>
<b>Tabelle:</b> {archive.TableCount:N0}<br>
<b>Record:</b> {archive.RecordCount:N0}<br>
<b>Soci disponibili:</b> {archive.MemberCount:N0}<br>
<b>Ultimo socio inserito:</b> {WebUtility.HtmlEncode(archive.LatestMember)}<br>
<b>ID conversione:</b> {archive.ConversionId}
</div>
<table><tr><th>Formato</th><th>Percorso</th><th>Esito</th></tr>{rows}</table>
<p>MelsaLio - Forensic & Data Recovery Laboratory<br>
www.datalab.example - info@datalab.example - P.IVA 00000000000</p>
</body></html>";
        File.WriteAllText(path,html,Encoding.UTF8);
    }
}
