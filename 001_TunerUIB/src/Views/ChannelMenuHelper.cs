/*
 * Keeps the naming tables for input and output channels and builds the right-click menus that pick
 * a name. The tables are canonical Chinese keys of the form source/side/band, mapped to short
 * Chinese names, English IDs, crossover groups and default crossover values. A menu click passes a
 * canonical key to SetInputName or SetOutputName. These write into Repository.Instance, raise its
 * change notification and send a rename through Messenger; output picks also reset crossover
 * values and the group. SetLocale rewrites stored output names between short names and English
 * IDs, and ApplyOutputGroups maps either form back to a group.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Tuner.Core;
using Tuner.Core.Models;

namespace Tuner.UI.B.Views
{
    /// <summary>
    /// 入声道/出声道的右键名字菜单共享逻辑。
    /// 中文名是跨 protocol 的主键，英文名仅作显示；切换语言时反向映射 + 改写 Repository.OutputNames，
    /// 中文名始终不变 → 对端设备记录的 protocol 不失效。
    /// </summary>
    internal static class ChannelMenuHelper
    {
        // === 中文规范名 → 中文显示短名 ===
        internal static readonly Dictionary<string, string> NameMap =
            new Dictionary<string, string>
            {
                // 前置
                { "前置 左 高频", "前左高" }, { "前置 右 高频", "前右高" },
                { "前置 左 中频", "前左中" }, { "前置 右 中频", "前右中" },
                { "前置 左 中低频", "前L中低" }, { "前置 右 中低频", "前R中低" },
                { "前置 左 低频", "前左低" }, { "前置 右 低频", "前右低" },
                { "前置 左 全频", "前左全" }, { "前置 右 全频", "前右全" },
                // 后置
                { "后置 左 高频", "后左高" }, { "后置 右 高频", "后右高" },
                { "后置 左 中频", "后左中" }, { "后置 右 中频", "后右中" },
                { "后置 左 中低频", "后L中低" }, { "后置 右 中低频", "后R中低" },
                { "后置 左 低频", "后左低" }, { "后置 右 低频", "后右低" },
                { "后置 左 全频", "后左全" }, { "后置 右 全频", "后右全" },
                // 单声源
                { "中置 高频", "中置高" }, { "中置 中频", "中置中" },
                { "超低 左超低", "左超低" }, { "超低 右超低", "右超低" }, { "超低 超低", "超低" },
                { "环绕 左环绕", "左环绕" }, { "环绕 右环绕", "右环绕" },
                { "天空 天空1", "天空1" }, { "天空 天空2", "天空2" },
                { "天空 天空3", "天空3" }, { "天空 天空4", "天空4" },
            };

        // === 中文规范名 → 分频组 ID ===
        internal static readonly Dictionary<string, int> GroupMap = new Dictionary<string, int>
        {
            // 前置：高频→0, 中频→1, 中低频→2, 低频→3, 全频→4
            { "前置 左 高频", 0 }, { "前置 右 高频", 0 },
            { "前置 左 中频", 1 }, { "前置 右 中频", 1 },
            { "前置 左 中低频", 2 }, { "前置 右 中低频", 2 },
            { "前置 左 低频", 3 }, { "前置 右 低频", 3 },
            { "前置 左 全频", 4 }, { "前置 右 全频", 4 },
            // 后置：高频→5, 中频→6, 中低频→7, 低频→8, 全频→9
            { "后置 左 高频", 5 }, { "后置 右 高频", 5 },
            { "后置 左 中频", 6 }, { "后置 右 中频", 6 },
            { "后置 左 中低频", 7 }, { "后置 右 中低频", 7 },
            { "后置 左 低频", 8 }, { "后置 右 低频", 8 },
            { "后置 左 全频", 9 }, { "后置 右 全频", 9 },
            // 中置：高频→10, 中频→11
            { "中置 高频", 10 }, { "中置 中频", 11 },
            // 超低：左/右超低→12, 超低→13
            { "超低 左超低", 12 }, { "超低 右超低", 12 }, { "超低 超低", 13 },
            // 环绕→14
            { "环绕 左环绕", 14 }, { "环绕 右环绕", 14 },
            // 天空→15
            { "天空 天空1", 15 }, { "天空 天空2", 15 }, { "天空 天空3", 15 }, { "天空 天空4", 15 },
        };

        // === 音源类别列表 ===
        internal static readonly string[] SourceOptions = new[]
        {
            "空", "前置", "后置", "中置", "超低", "环绕", "天空"
        };

        // === 输出名 → XOVER 参数 (highFreq, highSlope, lowFreq, lowSlope) ===
        // slopeDb = -12 对应二阶 (≈12 dB/oct), 0 对应全频 (Bypass, 无分频)
        internal static readonly Dictionary<string, (int hf, int hs, int lf, int ls)> XoverMap =
            new Dictionary<string, (int, int, int, int)>
        {
            // 前置 左/右
            { "前置 左 高频",       (3150,  -12,  20000,    0) },
            { "前置 右 高频",       (3150,  -12,  20000,    0) },
            { "前置 左 中频",       ( 250,  -12,   3150,  -12) },
            { "前置 右 中频",       ( 250,  -12,   3150,  -12) },
            { "前置 左 中低频",     (  50,  -12,   3150,  -12) },
            { "前置 右 中低频",     (  50,  -12,   3150,  -12) },
            { "前置 左 低频",       (  50,  -12,    250,  -12) },
            { "前置 右 低频",       (  50,  -12,    250,  -12) },
            { "前置 左 全频",       (  20,    0,  20000,    0) },
            { "前置 右 全频",       (  20,    0,  20000,    0) },
            // 后置 左/右
            { "后置 左 高频",       (3150,  -12,  20000,    0) },
            { "后置 右 高频",       (3150,  -12,  20000,    0) },
            { "后置 左 中频",       ( 250,  -12,   3150,  -12) },
            { "后置 右 中频",       ( 250,  -12,   3150,  -12) },
            { "后置 左 中低频",     (  50,  -12,   3150,  -12) },
            { "后置 右 中低频",     (  50,  -12,   3150,  -12) },
            { "后置 左 低频",       (  50,  -12,    250,  -12) },
            { "后置 右 低频",       (  50,  -12,    250,  -12) },
            { "后置 左 全频",       (  20,    0,  20000,    0) },
            { "后置 右 全频",       (  20,    0,  20000,    0) },
            // 中置
            { "中置 高频",         (3150,  -12,  20000,    0) },
            { "中置 中频",         ( 200,  -12,   3150,  -12) },
            // 超低
            { "超低 左超低",       (  20,    0,     80,  -12) },
            { "超低 右超低",       (  20,    0,     80,  -12) },
            { "超低 超低",         (  20,    0,     80,  -12) },
            // 环绕
            { "环绕 左环绕",       ( 250,  -12,  20000,    0) },
            { "环绕 右环绕",       ( 250,  -12,  20000,    0) },
            // 天空
            { "天空 天空1",       ( 500,  -12,  20000,    0) },
            { "天空 天空2",       ( 500,  -12,  20000,    0) },
            { "天空 天空3",       ( 500,  -12,  20000,    0) },
            { "天空 天空4",       ( 500,  -12,  20000,    0) },
        };

        // === 中文规范名 → 英文名（语言中立 ID） ===
        internal static readonly Dictionary<string, string> EnglishNameMap = new Dictionary<string, string>
        {
            // 前置
            { "前置 左 高频", "FLH" }, { "前置 右 高频", "FRH" },
            { "前置 左 中频", "FLM" }, { "前置 右 中频", "FRM" },
            { "前置 左 中低频", "FLML" }, { "前置 右 中低频", "FRML" },
            { "前置 左 低频", "FLL" }, { "前置 右 低频", "FRL" },
            { "前置 左 全频", "FLF" }, { "前置 右 全频", "FRF" },
            // 后置
            { "后置 左 高频", "RLH" }, { "后置 右 高频", "RRH" },
            { "后置 左 中频", "RLM" }, { "后置 右 中频", "RRM" },
            { "后置 左 中低频", "RLML" }, { "后置 右 中低频", "RRML" },
            { "后置 左 低频", "RLL" }, { "后置 右 低频", "RRL" },
            { "后置 左 全频", "RLF" }, { "后置 右 全频", "RRF" },
            // 单声源
            { "中置 高频", "CH" }, { "中置 中频", "CM" },
            { "超低 左超低", "SWL" }, { "超低 右超低", "SWR" }, { "超低 超低", "SUB" },
            { "环绕 左环绕", "SRL" }, { "环绕 右环绕", "SRR" },
            { "天空 天空1", "SKY1" }, { "天空 天空2", "SKY2" },
            { "天空 天空3", "SKY3" }, { "天空 天空4", "SKY4" },
        };

        /// <summary>
        /// Raised only by SetOutputName, and only when the chosen key has an XoverMap entry, with
        /// the 0-based output index whose crossover values were just rewritten.
        /// </summary>
        internal static event Action<int> CrossOverChanged; // 通知 EQ 页刷新单个 OUT 行
        /// <summary>
        /// Raised by SetOutputName and by the empty choice in OpenOutputMenu, each time after
        /// OutputGroups has already been written.
        /// </summary>
        internal static event Action OutputGroupsChanged;   // 通知输入/输出页刷新分频组色

        // === 当前 UI 显示语言 ===
        internal static string CurrentLocale { get; set; } = "zh";

        /// <summary>
        /// Maps a Chinese UI string to its English text; keys absent here are shown as given. Some
        /// entries are format templates with {0} or contain a line break, so a key must match the
        /// source text character for character.
        /// </summary>
        private static readonly Dictionary<string, string> _en
                       = new Dictionary<string, string>
                       {
                           // 仪表盘按钮 / 统计项
                           { "连接", "Connect" }, { "断开", "Disconnect" },
                           { "导入", "Import" }, { "导出", "Export" },
                           { "输入/输出", "In/Out" }, { "混频", "Mix" }, { "EQ/延时", "EQ/Delay" },
                           { "关于", "About" }, { "总音量", "Master" },
                           { "噪声门", "Noise Gate" },
                           { "阈值", "Threshold" }, { "释放", "Release" },
                           { "音源", "Source" }, { "写入DSP", "Write DSP" }, { "高电平源", "High Level" }, { "低电平源", "Low Level" },
                           { "光纤", "Optical" }, { "同轴", "Coaxial" },
                           { "蓝牙", "Bluetooth" }, { "U盘", "USB" }, { "OTG", "OTG" },
                           { "模式", "Mode" }, { "选择保存模式", "Select Save Mode" },
                           { "正在载入...", "Loading..." },
                           { "请输入密码", "Enter Password" }, { "密码错误，请重新输入", "Wrong password, try again" },
                           { "确定", "OK" }, { "取消", "Cancel" },
                           { "重命名", "Rename" }, { "导入失败", "Import failed" },
                           // EQ 滤波器控件
                           { "类型", "Type" },
                           { "巴特沃斯", "Butterworth" }, { "贝塞尔", "Bessel" }, { "切比雪夫", "Chebyshev" },
                           { "高通", "HPF" }, { "低通", "LPF" },
                           { "斜率", "Slope" }, { "频率", "Freq" }, { "关", "Off" },
                           { "联调", "Link" }, { "重置", "Reset" }, { "OUT", "OUT" }, { "音量", "Volume" },
                           { "延时", "Delay" },
                           // EQ/Delay 通道页
                           { "正相", "Norm" }, { "反相", "Inv" },
                           { "RCA左", "RCA L" }, { "RCA右", "RCA R" }, { "数字左", "DIG L" }, { "数字右", "DIG R" },
                           { "开启", "ON" }, { "关闭", "OFF" },
                           // 关于页
                           { "音效跟随", "Sound Follow" }, { "数字", "Digital" }, { "高电平", "High" }, { "低电平", "Low" },
                           { "蓝牙/OTG/U盘", "BT/OTG/USB" }, { "RCA模式", "RCA Mode" },
                           { "设置连接密码", "Set Password" }, { "恢复出厂设置", "Factory Reset" },
                           { "软件版本：", "SW Ver: " }, { "机型：", "Model: " },
                           { "固件：", "FW: " }, { "激活日期：", "Activated: " },
                           // 通用对话框
                           { "预留1", "Reserve1" }, { "预留2", "Reserve2" }, { "预留3", "Reserve3" },
                           { "中文", "Chinese" }, { "英文", "English" }, { "确认", "Confirm" }, { "提示", "Notice" },
                           // MessageBox 提示消息
                           { "确定要复位当前通道的EQ吗？", "Reset EQ for current channel?" },
                           { "混频最多同时开启 6 个输入通道。\n请先关闭已开启通道的所有开关，再切换到其他输入。",
                             "Mix supports up to 6 input channels.\nTurn off all switches for an active channel before switching to another." },
                           { "至少保留一个有效音效模式。", "At least one effect mode must remain." },
                           { "确定要删除模式 {0} 吗？", "Delete mode {0}?" },
                           // 设置连接密码对话框提示
                           { "输入新密码（6位数字）：", "New password (6 digits):" },
                           { "确认密码：", "Confirm password:" },
                           { "两次输入的密码不一致！", "Passwords do not match!" },
                           { "密码必须为6位数字！", "Password must be 6 digits!" },
                       };



        /// <summary>
        /// Returns the English text only when CurrentLocale is exactly "en" and the key is in the
        /// table; otherwise the key itself comes back. For example L("确定") gives "OK" under "en"
        /// and "确定" under "zh", and an untranslated key gives itself in both. Templates such as
        /// "确定要删除模式 {0} 吗？" are looked up unformatted, so callers format the result of L.
        /// </summary>
        internal static string L(string key)
            => CurrentLocale == "en" && _en.TryGetValue(key, out var v) ? v : key;

        /// <summary>
        /// Raised at the end of SetLocale, after output names and groups are already updated, so
        /// handlers read the new state.
        /// </summary>
        internal static event Action LocaleChanged;

        // 根据当前输出名重新计算每个输出通道的分频组
        internal static void ApplyOutputGroups()
        {
            // Recomputes OutputGroups for all 16 outputs from the names currently stored, whether
            // each is a short Chinese name or an English ID.
            var r = Repository.Instance;
            // 构建反向映射：语言中立 ID (如 "FLH") → 中文规范名
            var fromNeutral = new Dictionary<string, string>();
            // Inverts EnglishNameMap, e.g. "FLH" → "前置 左 高频"; assigning through the indexer means
            // a repeated ID would overwrite rather than throw.
            foreach (var kv in EnglishNameMap)
                fromNeutral[kv.Value] = kv.Key;
            for (int i = 0; i < 16; i++)
            {
                var stored = r.OutputNames[i];
                string chNorm = null;
                // Short Chinese names are tried first, then English IDs; no short name in the
                // tables equals an English ID, so the order does not change the result.
                if (_reverseNameMap.TryGetValue(stored, out var c)) chNorm = c;
                else if (fromNeutral.TryGetValue(stored, out var n)) chNorm = n;
                // Example: "前右中" → "前置 右 中频" → group 1, and "RRL" → "后置 右 低频" → group 8; left and
                // right of one band share a group, giving groups 0 to 15. A name outside both
                // maps, such as "OUT3", gets -1.
                r.OutputGroups[i] = chNorm != null && GroupMap.TryGetValue(chNorm, out int g) ? g : -1;
            }
        }

        internal static void SetLocale(string locale)
        {
            // Assigned before the names are rewritten, so anything reading it during the
            // notifications below already sees the new language.
            CurrentLocale = locale;
            var r = Repository.Instance;
            // 一次性构建反向映射
            var enToCh = new Dictionary<string, string>();
            // The same English-ID inverse that ApplyOutputGroups builds for itself.
            foreach (var kv in EnglishNameMap)  // 英文ID → 中文规范名
                enToCh[kv.Value] = kv.Key;
            for (int i = 0; i < 16; i++)
            {
                var stored = r.OutputNames[i];
                string chNorm = null;
                // Either stored form resolves to the canonical key, so repeating a locale leaves
                // names unchanged and switching back and forth round-trips.
                if (_reverseNameMap.TryGetValue(stored, out var cn)) chNorm = cn; // 本地化名→中文规范名
                else if (enToCh.TryGetValue(stored, out var en)) chNorm = en;     // 英文ID→中文规范名
                // Names that match neither map, such as "OUT5", are left as they are and no rename
                // message is sent for them.
                if (chNorm != null)
                {
                    // Any locale other than "en" produces the short Chinese name. With "en",
                    // stored "后左低" → "后置 左 低频" → "RLL"; with "zh", stored "RLL" → "后左低". NameMap
                    // and EnglishNameMap hold the same 31 keys, so the fallback to stored is not
                    // reached for a resolved key.
                    var target = locale == "en"
                        ? (EnglishNameMap.TryGetValue(chNorm, out var s1) ? s1 : stored)
                        : (NameMap.TryGetValue(chNorm, out var s2) ? s2 : stored);
                    r.OutputNames[i] = target;
                    // One rename per recognised channel, sent even when the name did not change; 1
                    // selects the output side, as elsewhere in this class.
                    Messenger.SendRenameMessage(1, i);
                }
            }
            // 统一通知 UI 层刷新
            r.OnOutputNamesItemChanged();
            // 更新分频组（OutputNames 变了，需要反映到 OutputGroups）
            ApplyOutputGroups();
            // Raised last, after the names, the repository notification and the regrouping.
            LocaleChanged?.Invoke();
        }

        // === 反向映射缓存 ===
        private static readonly Dictionary<string, string> _reverseNameMap = BuildReverseNameMap();

        /// <summary>
        /// Inverts NameMap into short name → canonical key, e.g. "前L中低" → "前置 左 中低频". It runs from
        /// a static field initializer placed after NameMap; C# runs static initializers in textual
        /// order, so NameMap is filled by then, and moving _reverseNameMap above NameMap would
        /// leave this loop with a null dictionary.
        /// </summary>
        private static Dictionary<string, string> BuildReverseNameMap()
        {
            var rev = new Dictionary<string, string>();
            foreach (var kv in NameMap) rev[kv.Value] = kv.Key;
            return rev;
        }

        // === 菜单生成 ===

        // 中文规范名 → 中文显示短名
        internal static string NameOf(string key)
            => NameMap.TryGetValue(key, out var v) ? v : key;

        /// <summary>
        /// IndexOf finds only the first match. True only when the name is held by a channel other
        /// than selfIndex, so a channel's own current name stays selectable: selfIndex 2 holding
        /// "前左高" gives idx 2 and false, while channel 0 holding it gives true.
        /// </summary>
        internal static bool IsInputNameUsed(string name, int selfIndex)
        {
            var idx = Repository.Instance.InputNames.IndexOf(name);
            return idx >= 0 && idx != selfIndex;
        }

        internal static bool IsOutputNameUsed(string name, int selfIndex)
        {
            var idx = Repository.Instance.OutputNames.IndexOf(name);
            // Under English, SetLocale stores outputs by their English ID, so that form is looked
            // up too.
            if (idx < 0 && _reverseNameMap.TryGetValue(name, out var key) && EnglishNameMap.TryGetValue(key, out var en))
                idx = Repository.Instance.OutputNames.IndexOf(en);
            // As for inputs, a name found only at selfIndex counts as free: output 4 (selfIndex 3)
            // stored as "FLH" and asked about "前左高" finds idx 3 through the English lookup and
            // returns false.
            return idx >= 0 && idx != selfIndex;
        }

        internal static void SetInputName(Button btn, int channelNumber, string name)
        {
            // Channel numbers are 1-based; 0 or below returns without touching the repository.
            if (channelNumber <= 0) return;
            int idx = channelNumber - 1;
            // Inputs receive only the name; no group or crossover is changed, unlike
            // SetOutputName.
            Repository.Instance.InputNames[idx] = name;
            Repository.Instance.OnInputNamesItemChanged();
            // 0 selects the input side of the rename message.
            Messenger.SendRenameMessage(0, idx);
        }

        internal static void SetOutputName(Button btn, int channelNumber, string key)
        {
            // key is the canonical name; the short Chinese form is what gets stored.
            var name = NameOf(key);
            // channelNumber is 1-based, so output 1 writes index 0.
            int idx = channelNumber - 1;
            Repository.Instance.OutputNames[idx] = name;
            // 设置分频组；key 是中文规范输出名
            Repository.Instance.OutputGroups[idx] = GroupMap.TryGetValue(key, out var g) ? g : -1;
            // Name and group are both written before the change notification, so listeners see a
            // matching pair.
            Repository.Instance.OnOutputNamesItemChanged();
            Messenger.SendRenameMessage(1, idx);

            // 根据名称自动分配分频类型和交叉点频率
            var channel = Repository.Instance.ActiveEffect.CrossOvers[idx];
            // Types are reset and sent before frequencies and slopes, so the device gets the type
            // change first; this happens even for keys without an XoverMap entry.
            channel.HighType = 0;
            channel.LowType  = 0;
            Messenger.SendFilterTypeMessage(idx, 0, 0); // 先重置为 Bypass
            // Each tuple is (hf, hs, lf, ls); in the data the first pair is the band's lower edge
            // and the second its upper edge, slope 0 leaving that edge unfiltered. "前置 左 中频" gives
            // 250 Hz at -12 and 3150 Hz at -12, a mid band; "超低 超低" gives 20 Hz at 0 and 80 Hz at
            // -12, so only the top rolls off.
            if (XoverMap.TryGetValue(key, out var xover))
            {
                channel.HighFrequency = xover.hf;
                channel.HighSlope     = xover.hs;
                channel.LowFrequency  = xover.lf;
                channel.LowSlope      = xover.ls;
                // The crossover message goes out after all four values are written; then EQ
                // listeners learn which index changed.
                Messenger.SendCrossOverMessage(idx);
                CrossOverChanged?.Invoke(idx);
            }
            // Raised in every case, including keys with no crossover entry.
            OutputGroupsChanged?.Invoke();
        }

        /// <summary>
        /// Builds one leaf item: the enabled state is checked against the short Chinese name, the
        /// form the Set methods store, while a click hands back the canonical key. Key "天空 天空2"
        /// checks "天空2"; if another channel holds it, the item is greyed out. isUsed runs once,
        /// when the menu is built.
        /// </summary>
        internal static MenuItem MakeSubItem(string header, string key, Func<string, bool> isUsed, Action<string> onSelect)
        {
            var name = NameOf(key);
            var item = new MenuItem { Header = header, IsEnabled = !isUsed(name) };
            item.Click += (ms, me) => onSelect(key);
            return item;
        }

        /// <summary>
        /// Builds one top-level item per SourceOptions entry, in that order. Keys produced here
        /// must match the map keys exactly, single spaces included, since every later lookup is by
        /// key string.
        /// </summary>
        internal static void PopulateMenu(ContextMenu menu, Func<string, bool> isUsed, Action<string> onSelect, Action onEmpty)
        {
            // These labels are also the last part of each front and rear key.
            string[] posOpts = { "高频", "中频", "中低频", "低频", "全频" };
            foreach (var src in SourceOptions)
            {
                var item = new MenuItem { Header = src };
                // Headers shown are short labels; the keys passed on are the full canonical names.
                if (src == "中置")
                {
                    item.Items.Add(MakeSubItem("高频", "中置 高频", isUsed, onSelect));
                    item.Items.Add(MakeSubItem("中频", "中置 中频", isUsed, onSelect));
                }
                else if (src == "超低")
                {
                    item.Items.Add(MakeSubItem("左超低", "超低 左超低", isUsed, onSelect));
                    item.Items.Add(MakeSubItem("右超低", "超低 右超低", isUsed, onSelect));
                    // Separates left/right sub (group 12) from the single sub (group 13).
                    item.Items.Add(new Separator());
                    item.Items.Add(MakeSubItem("超低", "超低 超低", isUsed, onSelect));
                }
                else if (src == "环绕")
                {
                    item.Items.Add(MakeSubItem("左环绕", "环绕 左环绕", isUsed, onSelect));
                    item.Items.Add(MakeSubItem("右环绕", "环绕 右环绕", isUsed, onSelect));
                }
                else if (src == "天空")
                {
                    item.Items.Add(MakeSubItem("天空1", "天空 天空1", isUsed, onSelect));
                    item.Items.Add(MakeSubItem("天空2", "天空 天空2", isUsed, onSelect));
                    item.Items.Add(MakeSubItem("天空3", "天空 天空3", isUsed, onSelect));
                    item.Items.Add(MakeSubItem("天空4", "天空 天空4", isUsed, onSelect));
                }
                else if (src == "空")
                {
                    // "空" has no submenu; clicking it runs onEmpty, which puts back the channel's
                    // default name.
                    item.Click += (ms, me) => onEmpty();
                }
                else // 前置 / 后置
                {
                    // Front and rear get, per side, a disabled side header, a separator, the five
                    // bands and a trailing separator, e.g. key "后置 右 全频" under 右.
                    foreach (var side in new[] { "左", "右" })
                    {
                        item.Items.Add(new MenuItem { Header = side, IsEnabled = false });
                        item.Items.Add(new Separator());
                        foreach (var pos in posOpts)
                        {
                            string k = src + " " + side + " " + pos;
                            item.Items.Add(MakeSubItem(pos, k, isUsed, onSelect));
                        }
                        item.Items.Add(new Separator());
                    }
                }
                menu.Items.Add(item);
            }
        }

        /// <summary>
        /// A new ContextMenu is built on each call, so enabled states reflect the names at the
        /// moment of opening. A pick stores its short name; 空 restores "CH{n}".
        /// </summary>
        internal static void OpenInputMenu(Button btn, int channelNumber)
        {
            int selfIndex = channelNumber - 1;
            var menu = new ContextMenu();
            PopulateMenu(menu, name => IsInputNameUsed(name, selfIndex),
                         key => SetInputName(btn, channelNumber, NameOf(key)),
                         () => SetInputName(btn, channelNumber, $"CH{channelNumber}"));
            // Anchored below the clicked button and shown at once by setting IsOpen.
            menu.PlacementTarget = btn;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Same menu as for inputs, but picks go through SetOutputName so the group and crossover
        /// follow the name.
        /// </summary>
        internal static void OpenOutputMenu(Button btn, int channelNumber)
        {
            int selfIndex = channelNumber - 1;
            var menu = new ContextMenu();
            PopulateMenu(menu, name => IsOutputNameUsed(name, selfIndex),
                         key => SetOutputName(btn, channelNumber, key),
                         () => {
                             // "OUT{n}" matches no map, so the group becomes -1; crossover values
                             // are left as they were.
                             string name = $"OUT{channelNumber}";
                             Repository.Instance.OutputNames[selfIndex] = name;
                             Repository.Instance.OutputGroups[selfIndex] = -1;
                             Repository.Instance.OnOutputNamesItemChanged();
                             Messenger.SendRenameMessage(1, selfIndex);
                             OutputGroupsChanged?.Invoke();
                         });
            menu.PlacementTarget = btn;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
