/*
 * Builds a graphics settings dialog around a GraphicsSettings object read from the game folder.
 * The constructor makes one slider for each entry of GraphicsConfig.Bang that is not a checkbox
 * entry, one checkbox for each checkbox entry, a resolution list and preset buttons. The _sliders
 * and _checkBoxes dictionaries, keyed by each entry's Khoa, link the controls to _settings. Preset
 * buttons call SelectPreset, which updates _settings and then the controls. OK calls SaveAndClose,
 * which copies the controls back into _settings, may ask for confirmation, and writes through
 * GraphicsConfig.Save.
 */
namespace SolleRia;

/// <summary>Hộp thoại cài đặt đồ hoạ, có các mẫu cấu hình và chọn độ phân giải.</summary>
public sealed class CaiDatDoHoaForm : HopThoaiLC
{
    private readonly ThuMucGame _gameFolder;
    private readonly GraphicsSettings _settings;
    /// <summary>
    /// Both dictionaries are filled once in the constructor and are the only path SelectPreset and
    /// SaveAndClose use to reach the controls.
    /// </summary>
    private readonly Dictionary<string, TrackBar> _sliders = new();
    private readonly Dictionary<string, CheckBox> _checkBoxes = new();
    private readonly ComboBox _resolutionBox;

    public CaiDatDoHoaForm(GoiGiaoDien gd, ThuMucGame goc) : base(gd, gd.Chu(Localization.Strings.JQ()), new Size(660, 400))
    {
        _gameFolder = goc;
        _settings = GraphicsConfig.Doc(goc);
        // gram stays null when the key is missing, and the info line then shows a fallback text
        // instead of a value.
        GraphicsConfig.DocMucIni(GraphicsConfig.TepGame(goc), Localization.Strings.Jq()).TryGetValue(Localization.Strings.JR(), out var gram);
        // Converts bytes to GiB, so 17179869184 bytes gives 16.
        var ram = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024.0 / 1024 / 1024;
        var nThongTin = TaoNhan(Environment.OSVersion.VersionString + Localization.Strings.Jr() + ram.ToString(Localization.Strings.ek())
            + Localization.Strings.em() + (string.IsNullOrWhiteSpace(gram) ? Localization.Strings.C() : Localization.Strings.bC() + gram.Trim()), true);
        nThongTin.Location = new Point(Scale(16), Scale(12));
        Than.Controls.Add(nThongTin);

        var i = 0;
        foreach (var muc in GraphicsConfig.Bang.Where(m => !m.LaOTich))
        {
            // Rows are 36 units apart from 44, so the third slider (i = 2) sits at Scale(116).
            var dong = Scale(44 + i++ * 36);
            var nTen = TaoNhan(muc.Ten, false);
            nTen.Location = new Point(Scale(16), dong + Scale(6));
            var nTrai = TaoNhan(muc.Thap, true);
            nTrai.Location = new Point(Scale(176), dong + Scale(6));
            var ray = new TrackBar
            {
                Minimum = 0,
                Maximum = muc.Max,
                LargeChange = 1,
                SmallChange = 1,
                TickStyle = TickStyle.BottomRight,
                AutoSize = false,
                Location = new Point(Scale(214), dong),
                Size = new Size(Scale(150), Scale(32)),
                BackColor = gd.Mau(Localization.Strings.db(), Localization.Strings.Bd()),
                Value = Math.Max(0, Math.Min(muc.Max, _settings.GetValue(muc)))
            };
            var nPhai = TaoNhan(muc.Cao, true);
            nPhai.Location = new Point(Scale(368), dong + Scale(6));
            _sliders[muc.Khoa] = ray;
            Than.Controls.AddRange([nTen, nTrai, ray, nPhai]);
        }

        var cot = Scale(420);
        var hang = 0;
        foreach (var muc in GraphicsConfig.Bang.Where(m => m.LaOTich))
        {
            var o = new CheckBox
            {
                Text = muc.Ten,
                AutoSize = true,
                Location = new Point(cot, Scale(48 + hang++ * 30)),
                ForeColor = gd.Mau(Localization.Strings.dC(), Localization.Strings.Bd()),
                FlatStyle = FlatStyle.Flat,
                Checked = _settings.GetValue(muc) != 0
            };
            o.FlatAppearance.BorderColor = gd.Mau(Localization.Strings.Ce(), Localization.Strings.Bd());
            o.FlatAppearance.CheckedBackColor = gd.Mau(Localization.Strings.Co(), Localization.Strings.Bd());
            _checkBoxes[muc.Khoa] = o;
            Than.Controls.Add(o);
        }
        var nMau = TaoNhan(gd.Chu(Localization.Strings.JS()), false);
        // hang now equals the number of checkboxes, so the resolution label and box go just below
        // the last one.
        nMau.Location = new Point(cot, Scale(48 + hang * 30 + 8));
        _resolutionBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = gd.Mau(Localization.Strings.CJ(), Localization.Strings.Bd()),
            ForeColor = gd.Mau(Localization.Strings.dC(), Localization.Strings.Bd()),
            Location = new Point(cot, Scale(48 + hang * 30 + 32)),
            Width = Scale(220)
        };
        // Index 0 is the game's own default; SaveAndClose leaves the stored resolution unchanged
        // when it is selected.
        _resolutionBox.Items.Add(gd.Chu(Localization.Strings.Js()));
        var manHinh = Screen.PrimaryScreen!.Bounds.Size;
        var mau = new List<Size>
            {
                new(1024, 768), new(1280, 720), new(1280, 800), new(1280, 1024), new(1366, 768),
                new(1440, 900), new(1600, 900), new(1680, 1050), new(1920, 1080), new(2560, 1440)
            }
            .Where(c => c.Width <= manHinh.Width && c.Height <= manHinh.Height).ToList();
        // A saved resolution is kept even if it is missing from the list or larger than the
        // screen, so it stays selectable; the Contains check prevents a duplicate.
        if (_settings.Rong > 0 && _settings.Height > 0 && !mau.Contains(new Size(_settings.Rong, _settings.Height)))
            mau.Add(new Size(_settings.Rong, _settings.Height));
        foreach (var c in mau.OrderBy(c => c.Width).ThenBy(c => c.Height))
            _resolutionBox.Items.Add(c.Width + Localization.Strings.JT() + c.Height);
        // IndexOf returns -1 when the saved size has no matching entry, and Math.Max then falls
        // back to the default entry.
        _resolutionBox.SelectedIndex = Math.Max(0, _resolutionBox.Items.IndexOf(_settings.Rong + Localization.Strings.JT() + _settings.Height));
        Than.Controls.AddRange([nMau, _resolutionBox]);

        var dayNut = Scale(350);
        var viTri = Scale(16);
        foreach (var (maMau, chu) in new[] { (Localization.Strings.fK(), gd.Chu(Localization.Strings.Jt())), (Localization.Strings.fk(), gd.Chu(Localization.Strings.JU())), (Localization.Strings.fL(), gd.Chu(Localization.Strings.Ju())), (Localization.Strings.C(), gd.Chu(Localization.Strings.JV())) })
        {
            var nut = TaoNut(chu, false, maMau == Localization.Strings.C() ? 90 : 74);
            nut.Location = new Point(viTri, dayNut);
            // The button whose preset key equals Strings.C() applies whatever preset
            // GraphicsConfig.DeXuat returns; the others pass their own key.
            nut.Click += (_, _) => SelectPreset(maMau == Localization.Strings.C() ? GraphicsConfig.DeXuat() : maMau);
            Than.Controls.Add(nut);
            viTri += nut.Width + Scale(8);
        }
        var nutOk = TaoNut(gd.Chu(Localization.Strings.Jv()), true, 100);
        nutOk.Location = new Point(Scale(436), dayNut);
        nutOk.Click += (_, _) => SaveAndClose();
        var nutHuy = TaoNut(gd.Chu(Localization.Strings.JW()), false, 100);
        nutHuy.Location = new Point(Scale(544), dayNut);
        // Together with CancelButton, Escape or this button closes the dialog without calling
        // SaveAndClose.
        nutHuy.DialogResult = DialogResult.Cancel;
        Than.Controls.AddRange([nutOk, nutHuy]);
        CancelButton = nutHuy;
    }

    /// <summary>
    /// Only controls whose keys exist in the dictionaries are updated, and the checkbox keyed
    /// Strings.fl() is skipped, so a preset never changes it.
    /// </summary>
    private void SelectPreset(string ma)
    {
        GraphicsConfig.ApplyPreset(_settings, ma);
        foreach (var muc in GraphicsConfig.Bang)
            if (_sliders.TryGetValue(muc.Khoa, out var ray))
                ray.Value = Math.Max(0, Math.Min(muc.Max, _settings.GetValue(muc)));
            else if (muc.Khoa != Localization.Strings.fl() && _checkBoxes.TryGetValue(muc.Khoa, out var oTich))
                oTich.Checked = _settings.GetValue(muc) != 0;
    }

    /// <summary>
    /// Checkboxes are stored as 1 or 0. The resolution is parsed back from the item text by
    /// splitting on '×'.
    /// </summary>
    private void SaveAndClose()
    {
        foreach (var (khoa, ray) in _sliders)
            _settings.Values[khoa] = ray.Value;
        foreach (var (khoa, o) in _checkBoxes)
            _settings.Values[khoa] = o.Checked ? 1 : 0;
        // độ phân giải: mục đầu là mặc định của game (không ghi đè)
        if (_resolutionBox.SelectedIndex > 0)
        {
            var phan = _resolutionBox.SelectedItem!.ToString()!.Split('×');
            int rong = int.Parse(phan[0].Trim());
            int cao = int.Parse(phan[1].Trim());
            var manHinh = Screen.PrimaryScreen!.Bounds.Size;
            // With that checkbox ticked, a size whose width or height reaches the primary screen
            // asks first. On a 1920×1080 screen, 1920×1080 asks and 1600×900 does not. Declining
            // returns with the dialog still open and the stored resolution unchanged.
            if (_checkBoxes[Localization.Strings.fl()].Checked && (rong >= manHinh.Width || cao >= manHinh.Height))
                if (!Hoi(this, UiPackage, UiPackage.Chu(Localization.Strings.Jw()), UiPackage.Chu(Localization.Strings.JX(), manHinh.Width, manHinh.Height)))
                    return;
            _settings.Rong = rong;
            _settings.Height = cao;
        }
        try { GraphicsConfig.Save(_gameFolder, _settings); }
        catch (Exception e) { Bao(this, UiPackage, UiPackage.Chu(Localization.Strings.Jx()), global::Api.ErrorCodes.FormatError(Localization.Strings.JY(), Localization.Strings.Jy(), e)); return; }
        DialogResult = DialogResult.OK;
        Close();
    }
}
