/*
 * Translates interface text at run time, keyed by the Simplified Chinese string. The active
 * language is a number from 0 to 8. It is taken from the saved setting when that is in range and
 * from the Windows display language otherwise. The same number indexes the display names, the
 * culture names and the columns of the translation table. T looks a key up in a dictionary built
 * once from rows of nine strings, and falls back to the Chinese key when no translation exists. F,
 * Weekday and Culture build on that same language number. Because Current is read again on every
 * call, a changed setting applies to the next lookup without rebuilding anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IStateBar
{
    /// <summary>
    /// Runtime localisation. The Chinese text already in the source is the
    /// default, serving as both the lookup key and the Simplified rendering.
    ///
    /// Only the interface is translated. Product names (Claude, Codex, Cursor,
    /// GitHub Copilot), model names (Opus, Sonnet, GPT-5.5) and technical
    /// terms such as RAM, GPU and CPU are left as they are, since translating
    /// them would only confuse.
    /// </summary>
    internal static class L
    {
        /// <summary>
        /// Display names in language-number order: 0 is Simplified Chinese, 1 Traditional Chinese,
        /// 2 English, and so on through 8 Russian. Current treats any saved value from 0 up to
        /// Names.Length - 1 as valid, so this array's length sets the accepted range. The order
        /// must match Cultures and the table columns, or a chosen name would show another
        /// language's text.
        /// </summary>
        public static readonly string[] Names = {
            "简体中文", "繁體中文", "English", "日本語", "한국어", "Español", "Français", "Deutsch", "Русский"
        };

        /// <summary>
        /// Culture names parallel to Names, so the same index picks the formatting culture for a
        /// language. Culture indexes this array with Current, which is bounded by Names.Length.
        /// Keeping both arrays the same length and order is what keeps that index valid.
        /// </summary>
        private static readonly string[] Cultures = {
            "zh-CN", "zh-TW", "en-US", "ja-JP", "ko-KR", "es-ES", "fr-FR", "de-DE", "ru-RU"
        };

        /// <summary>The active language, following the system when the saved
        /// choice is out of range.</summary>
        public static int Current
        {
            // No caching: the saved setting is read again on every access, so each T, F, Weekday
            // or Culture call reflects the latest choice.
            get
            {
                // A saved value inside 0 to 8 is used as is, for example 2 gives English. Anything
                // else, such as -1 or 9, defers to the system UI language.
                return (Settings.Language >= 0 && Settings.Language < Names.Length)
                    ? Settings.Language
                    : FromSystem();
            }
        }

        /// <summary>Pick the interface language from the Windows UI culture.</summary>
        public static int FromSystem()
        {
            // Uses the UI culture rather than CurrentCulture, so the Windows display language
            // decides, not the regional number and date format.
            CultureInfo ui = CultureInfo.CurrentUICulture;
            // Lower-cased so that tags such as "zh-TW" or "zh-Hant-HK" match the lower-case
            // substring tests below.
            string n = ui.Name.ToLowerInvariant();
            // Chinese is split by region or script markers. A name containing tw, hk, mo or hant
            // maps to Traditional (1), for example "zh-hant-hk" gives 1. Other Chinese names such
            // as "zh-cn", "zh-sg" or plain "zh" map to Simplified (0). The tests are substring
            // matches on the whole name, not on separate subtags.
            if (n.StartsWith("zh"))
                return (n.Contains("tw") || n.Contains("hk") || n.Contains("mo") || n.Contains("hant")) ? 1 : 0;
            // The remaining languages are matched on the two-letter ISO code alone, so regional
            // variants such as es-MX or fr-CA land on the same index as es-ES or fr-FR. Each
            // returned number is that language's position in Names.
            switch (ui.TwoLetterISOLanguageName)
            {
                case "ja": return 3;
                case "ko": return 4;
                case "es": return 5;
                case "fr": return 6;
                case "de": return 7;
                case "ru": return 8;
            }
            // Covers every language not listed, and also the invariant culture, whose two-letter
            // code matches none of the cases above.
            return 2;   // everything else reads in English
        }

        /// <summary>The number and date culture that goes with the language.</summary>
        public static CultureInfo Culture
        {
            // Builds a new CultureInfo on each access from the Cultures entry for the active
            // language, so a language change also changes the culture used for numbers and dates.
            // When the system fallback picked the language, this is the listed culture for that
            // language, not the user's exact regional culture.
            get { return new CultureInfo(Cultures[Current]); }
        }

        /// <summary>Look up the Chinese string. Missing translations fall back to
        /// the Chinese.</summary>
        public static string T(string zh)
        {
            // A null key passes straight through as null instead of failing in the dictionary
            // lookup, so callers can hand over optional text unchecked.
            if (zh == null) return null;
            // Current is read once here, so a single lookup uses one language throughout even if
            // the setting changes at the same moment.
            int lang = Current;
            // Simplified Chinese needs no lookup, because the key already is the Simplified
            // rendering.
            if (lang == 0) return zh;
            string[] row;
            // Columns shift down by one because Build removes the key from each row. For English
            // (lang 2), row[1] is the third string of the source row. A key absent from the table,
            // or a null cell, returns the Chinese key, so untranslated text still shows rather
            // than going blank.
            return table.TryGetValue(zh, out row) && row[lang - 1] != null
                ? row[lang - 1] : zh;
        }

        /// <summary>
        /// Formats a translated template. Every translation has to keep the same placeholder
        /// numbers as its key, though it may move them. For example, "{0} 后恢复" with "5m" gives
        /// "back in 5m" in English. The Japanese row for "更新于 {0}" moves the placeholder to the
        /// front.
        /// </summary>
        public static string F(string zh, params object[] args)
        {
            // Translation happens before formatting, so the lookup key is the raw template with
            // its braces, not the filled-in text. string.Format formats the arguments with the
            // current thread culture, not with L.Culture.
            return string.Format(T(zh), args);
        }

        /// <summary>Abbreviated weekday name in the active language, in the same
        /// Sunday-first order DayOfWeek uses.</summary>
        public static string Weekday(DayOfWeek d)
        {
            // Simplified Chinese uses a fixed set of "周" names instead of the culture's
            // abbreviated names. Every other language, Traditional Chinese included, goes through
            // the culture below.
            if (Current == 0)
            {
                string[] zh = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
                // DayOfWeek numbers Sunday as 0 through Saturday as 6, so the cast indexes the
                // array directly; Wednesday (3) gives "周三".
                return zh[(int)d];
            }
            // Uses the abbreviated day names of the active language's culture. For en-US,
            // DayOfWeek.Wednesday gives "Wed". Each call builds a fresh CultureInfo through
            // Culture.
            return Culture.DateTimeFormat.GetAbbreviatedDayName(d);
        }

        /// <summary>
        /// Turns the table rows into a map from the Chinese key in column 0 to that row's remaining
        /// columns. T then reads those columns by language number minus one.
        /// </summary>
        private static Dictionary<string, string[]> Build(string[][] rows)
        {
            var dict = new Dictionary<string, string[]>();
            foreach (string[] row in rows)
            {
                // One slot shorter than the row. A nine-string row yields eight translations at
                // indexes 0 to 7, matching languages 1 to 8.
                var rest = new string[row.Length - 1];
                // Copying starts at index 1, so the key itself is not stored again among the
                // translations.
                Array.Copy(row, 1, rest, 0, rest.Length);
                // Assigning through the indexer means a repeated key keeps the later row and
                // silently drops the earlier one, where Add would throw instead.
                dict[row[0]] = rest;
            }
            // The dictionary uses the default ordinal string comparer, so keys must match exactly.
            // That includes full-width punctuation such as "：" and the spaces around placeholders,
            // as in "来源：{0} · {1}更新".
            return dict;
        }

        // { Chinese, 繁體中文, English, 日本語, 한국어, Español, Français, Deutsch, Русский }
        private static readonly Dictionary<string, string[]> table = Build(new[] {
            // tray menu
            new[] { "打开面板", "打開面板", "Open panel", "パネルを開く", "패널 열기", "Abrir panel", "Ouvrir le panneau", "Panel öffnen", "Открыть панель" },
            new[] { "立即刷新", "立即重新整理", "Refresh now", "今すぐ更新", "지금 새로 고침", "Actualizar ahora", "Actualiser", "Jetzt aktualisieren", "Обновить" },
            new[] { "开机启动", "開機啟動", "Start with Windows", "自動起動", "시작 시 실행", "Iniciar con Windows", "Lancer au démarrage", "Mit Windows starten", "Автозапуск" },
            new[] { "悬浮到桌面", "浮動到桌面", "Float on desktop", "デスクトップに浮かべる", "바탕 화면에 띄우기", "Flotar en el escritorio", "Flotter sur le bureau", "Frei auf dem Desktop", "Плавать на рабочем столе" },
            new[] { "紧凑模式", "緊湊模式", "Compact mode", "コンパクト表示", "간결 모드", "Modo compacto", "Mode compact", "Kompaktmodus", "Компактный режим" },
            new[] { "打开日志文件夹", "打開日誌資料夾", "Open log folder", "ログフォルダーを開く", "로그 폴더 열기", "Abrir carpeta de registros", "Ouvrir le dossier des journaux", "Protokollordner öffnen", "Папка журналов" },
            new[] { "退出", "結束", "Exit", "終了", "종료", "Salir", "Quitter", "Beenden", "Выход" },

            // panel
            new[] { "展开", "展開", "More", "展開", "펼치기", "Más", "Plus", "Mehr", "Ещё" },
            new[] { "收起", "收合", "Less", "折りたたむ", "접기", "Menos", "Moins", "Weniger", "Свернуть" },
            new[] { "刷新中…", "重新整理中…", "Refreshing…", "更新中…", "새로 고치는 중…", "Actualizando…", "Actualisation…", "Aktualisiere…", "Обновление…" },
            new[] { "更新于 {0}", "更新於 {0}", "Updated {0}", "{0} 更新", "{0} 업데이트", "Actualizado {0}", "Mis à jour {0}", "Aktualisiert {0}", "Обновлено {0}" },
            new[] { "{0} 后恢复", "{0} 後恢復", "back in {0}", "{0} 後に回復", "{0} 후 복구", "vuelve en {0}", "retour dans {0}", "zurück in {0}", "через {0}" },
            new[] { "来源：{0} · {1}更新", "來源：{0} · {1}更新", "Source: {0} · updated {1}", "ソース：{0} · {1}更新", "출처: {0} · {1} 업데이트", "Fuente: {0} · actualizado {1}", "Source : {0} · mis à jour {1}", "Quelle: {0} · aktualisiert {1}", "Источник: {0} · обновлено {1}" },
            new[] { "当前会话", "目前工作階段", "Current session", "現在のセッション", "현재 세션", "Sesión actual", "Session en cours", "Aktuelle Sitzung", "Текущая сессия" },
            new[] { "每周额度", "每週額度", "Weekly limit", "週間上限", "주간 한도", "Límite semanal", "Limite hebdo", "Wochenlimit", "Недельный лимит" },
            new[] { "{0} 小时额度", "{0} 小時額度", "{0}-hour limit", "{0} 時間の上限", "{0}시간 한도", "Límite de {0} h", "Limite {0} h", "{0}-Stunden-Limit", "Лимит на {0} ч" },
            new[] { "{0} 天额度", "{0} 天額度", "{0}-day limit", "{0} 日間の上限", "{0}일 한도", "Límite de {0} días", "Limite {0} j", "{0}-Tage-Limit", "Лимит на {0} дн." },
            new[] { "已用", "已用", "Used", "使用済み", "사용", "Usado", "Utilisé", "Genutzt", "Занято" },
            new[] { "剩余", "剩餘", "Left", "残り", "남음", "Restante", "Restant", "Übrig", "Осталось" },

            // settings dialog
            new[] { "系统", "系統", "System", "システム", "시스템", "Sistema", "Système", "System", "Система" },
            new[] { "默认颜色", "預設顏色", "Default color", "既定の色", "기본 색", "Color predeterminado", "Couleur par défaut", "Standardfarbe", "Цвет по умолчанию" },
            new[] { "每秒更新", "每秒更新", "Every second", "毎秒更新", "매초 업데이트", "Cada segundo", "Chaque seconde", "Jede Sekunde", "Каждую секунду" },
            new[] { "{0}显存", "{0}顯示記憶體", "{0} memory", "{0}メモリ", "{0} 메모리", "Memoria {0}", "Mémoire {0}", "{0}-Speicher", "Память: {0}" },
            new[] { "{0}核心占用", "{0}核心使用率", "{0} load", "{0}使用率", "{0} 사용률", "Carga {0}", "Charge {0}", "{0}-Auslastung", "Нагрузка: {0}" },
            new[] { "读取中…", "讀取中…", "Loading…", "読み込み中…", "불러오는 중…", "Cargando…", "Chargement…", "Wird geladen…", "Загрузка…" },

            new[] { "显示模块", "顯示模組", "Modules", "表示する項目", "표시 모듈", "Módulos", "Modules", "Module", "Модули" },
            new[] { "AI 额度", "AI 額度", "AI quota", "AI 使用量", "AI 한도", "Cuota de IA", "Quota IA", "KI-Kontingent", "Лимиты ИИ" },
            new[] { "内存 RAM", "記憶體 RAM", "Memory (RAM)", "メモリ (RAM)", "메모리 (RAM)", "Memoria RAM", "Mémoire vive", "Arbeitsspeicher", "ОЗУ" },
            new[] { "独显（显存 + 占用）", "獨顯（顯示記憶體 + 使用率）", "dGPU (memory + load)", "dGPU（メモリ＋使用率）", "외장 GPU (메모리+사용률)", "GPU dedicada", "GPU dédié", "dGPU (Speicher + Last)", "Дискр. GPU" },
            new[] { "CPU 占用", "CPU 使用率", "CPU load", "CPU 使用率", "CPU 사용률", "Carga de CPU", "Charge CPU", "CPU-Last", "Загрузка ЦП" },
            new[] { "GPU 占用（最忙的卡）", "GPU 使用率（最忙的卡）", "GPU load (busiest)", "GPU 使用率（最大）", "GPU 사용률 (최대)", "Carga de GPU (máx.)", "Charge GPU (max)", "GPU-Last (max.)", "Загрузка GPU (макс.)" },
            new[] { "GPU 温度", "GPU 溫度", "GPU temperature", "GPU 温度", "GPU 온도", "Temperatura GPU", "Température GPU", "GPU-Temperatur", "Температура GPU" },
            new[] { "GPU 风扇", "GPU 風扇", "GPU fan", "GPU ファン", "GPU 팬", "Ventilador GPU", "Ventilateur GPU", "GPU-Lüfter", "Вентилятор GPU" },
            new[] { "硬盘剩余空间", "硬碟剩餘空間", "Free disk space", "ディスク空き容量", "디스크 여유 공간", "Espacio libre", "Espace libre", "Freier Speicher", "Свободно на диске" },

            new[] { "独立显卡，不唤醒独显", "獨立顯卡，不喚醒獨顯", "won't wake the dGPU", "dGPU を起こさない", "dGPU를 깨우지 않음", "no activa la GPU", "ne réveille pas le GPU", "weckt dGPU nicht", "не будит GPU" },
            new[] { "会唤醒笔记本独显", "會喚醒筆電獨顯", "wakes a laptop dGPU", "ノートの dGPU を起こす", "노트북 dGPU를 깨움", "activa la GPU", "réveille le GPU", "weckt Laptop-dGPU", "будит GPU ноутбука" },
            new[] { "本机不支持", "本機不支援", "not supported", "この PC は非対応", "이 PC 미지원", "no compatible", "non pris en charge", "nicht unterstützt", "не поддерживается" },
            new[] { "仅限 NVIDIA 台式显卡", "僅限 NVIDIA 桌機顯卡", "NVIDIA desktop GPUs", "NVIDIA デスクトップのみ", "NVIDIA 데스크톱만", "solo NVIDIA de escritorio", "NVIDIA de bureau", "nur NVIDIA-Desktop", "только NVIDIA для ПК" },
            new[] { "本机所有硬盘合计", "本機所有硬碟合計", "all local drives", "全ドライブの合計", "모든 드라이브 합계", "todas las unidades", "tous les disques", "alle Laufwerke", "все диски" },

            // dialog group titles and hints
            new[] { "外观", "外觀", "Appearance", "外観", "모양", "Apariencia", "Apparence", "Darstellung", "Внешний вид" },
            new[] { "通用", "一般", "General", "全般", "일반", "General", "Général", "Allgemein", "Общие" },
            new[] { "恢复默认", "還原預設", "Reset", "既定に戻す", "기본값 복원", "Restablecer", "Réinitialiser", "Zurücksetzen", "Сбросить" },
            new[] { "语言", "語言", "Language", "言語", "언어", "Idioma", "Langue", "Sprache", "Язык" },
            new[] { "界面字体", "介面字型", "Interface font", "UI フォント", "UI 글꼴", "Fuente", "Police", "Schrift", "Шрифт" },
            new[] { "数字字体", "數字字型", "Number font", "数字フォント", "숫자 글꼴", "Fuente de números", "Police des chiffres", "Ziffernschrift", "Шрифт цифр" },
            new[] { "自动", "自動", "Auto", "自動", "자동", "Automática", "Auto", "Automatisch", "Авто" },
            new[] { "跟随系统", "跟隨系統", "System", "システムに従う", "시스템 설정", "Sistema", "Système", "System", "Как в системе" },
            new[] { "跟随界面字体", "跟隨介面字型", "Same as interface", "UI フォントと同じ", "UI 글꼴과 같게", "Igual que la fuente", "Comme la police", "Wie Schrift", "Как основной" },
            new[] { "主题", "主題", "Theme", "テーマ", "테마", "Tema", "Thème", "Design", "Тема" },
            new[] { "科技方块", "科技方塊", "Tech blocks", "テック", "테크 블록", "Bloques", "Blocs", "Blöcke", "Блоки" },

            new[] { "任务栏条位置", "狀態列位置", "Strip position", "バーの位置", "막대 위치", "Posición", "Position", "Position", "Положение" },
            new[] { "任务栏里", "工作列裡", "Taskbar", "タスクバー", "작업 표시줄", "Barra de tareas", "Barre des tâches", "Taskleiste", "Панель задач" },
            new[] { "桌面悬浮", "桌面浮動", "Floating", "フローティング", "떠 있기", "Flotante", "Flottant", "Schwebend", "Плавающая" },
            new[] { "拖动板块调整左右顺序，拖左侧把手移动位置", "拖動區塊調整左右順序，拖左側把手移動位置", "Drag blocks to reorder, the grip to move", "ブロックで並べ替え、左のつまみで移動", "블록을 끌어 정렬, 손잡이로 이동", "Arrastra bloques para ordenar; el asa mueve", "Glissez les blocs ; la poignée déplace", "Blöcke ziehen sortiert, Griff verschiebt", "Блоки — порядок, ручка — перемещение" },
            new[] { "在任务栏上直接拖动板块，可以调整左右顺序", "在工作列上直接拖動區塊即可調整左右順序", "Drag blocks on the taskbar to reorder them", "タスクバーでドラッグして並べ替え", "작업 표시줄에서 블록을 끌어 순서 변경", "Arrastra los bloques para reordenarlos", "Glissez les blocs pour les réordonner", "Blöcke ziehen, um sie umzuordnen", "Перетаскивайте блоки, чтобы менять порядок" },

            // per-module appearance
            new[] { "进度条粗细", "進度條粗細", "Bar thickness", "バーの太さ", "막대 두께", "Grosor de barra", "Épaisseur", "Balkenstärke", "Толщина полосы" },
            new[] { "分段条粗细", "分段條粗細", "Bar thickness", "バーの太さ", "막대 두께", "Grosor de barra", "Épaisseur", "Balkenstärke", "Толщина полосы" },
            new[] { "分段密度", "分段密度", "Segments", "セグメント数", "세그먼트 수", "Segmentos", "Segments", "Segmente", "Сегменты" },
            new[] { "{0} 格", "{0} 格", "{0} segments", "{0} 分割", "{0}칸", "{0} segmentos", "{0} segments", "{0} Segmente", "{0} сегм." },
            new[] { "连续", "連續", "Solid", "連続", "연속", "Continua", "Continue", "Durchgehend", "Сплошная" },
            new[] { "预览", "預覽", "Preview", "プレビュー", "미리 보기", "Vista previa", "Aperçu", "Vorschau", "Пример" },

            new[] { "自定义", "自訂", "Custom", "カスタム", "사용자 지정", "Personalizado", "Personnalisé", "Eigene", "Свой" },
            new[] { "默认", "預設", "Default", "既定", "기본", "Predeterminado", "Par défaut", "Standard", "По умолчанию" },
            new[] { "单个板块换色：点主页上各标题前的色块", "單個區塊換色：點主頁各標題前的色塊", "To recolor a block, click the square by its title", "色は各見出しの横の四角をクリック", "블록 색은 제목 옆 사각형을 클릭", "Para un bloque, pulsa el cuadro del título", "Pour un bloc : cliquez le carré du titre", "Blockfarbe: Quadrat am Titel klicken", "Цвет блока — квадрат у заголовка" },

            // AI quota colour threshold checkbox
            new[] { "AI 额度低于 20% 时一律显示红色", "AI 額度低於 20% 時一律顯示紅色", "AI quota under 20% is always red", "AI 使用量 20% 未満は常に赤", "AI 한도 20% 미만은 항상 빨간색", "Cuota de IA bajo 20%: siempre roja", "Quota IA sous 20 % : toujours rouge", "KI-Kontingent unter 20 % immer rot", "Лимит ИИ ниже 20% — всегда красный" },

            // AI module
            new[] { "数值显示", "數值顯示", "Show", "表示する値", "표시 값", "Mostrar", "Afficher", "Anzeigen", "Показывать" },
            new[] { "只显示正在运行的 AI", "只顯示正在執行的 AI", "Only AI apps in use", "使用中の AI のみ表示", "사용 중인 AI만 표시", "Solo IA en uso", "Seulement les IA actives", "Nur aktive KI", "Только запущенные ИИ" },
            new[] { "刷新", "重新整理", "Refresh", "更新", "새로 고침", "Actualizar", "Actualiser", "Aktualisieren", "Обновить" },

            // accent colours
            new[] { "蓝", "藍", "Blue", "ブルー", "파랑", "Azul", "Bleu", "Blau", "Синий" },
            new[] { "青", "青", "Teal", "ティール", "청록", "Turquesa", "Sarcelle", "Türkis", "Бирюзовый" },
            new[] { "绿", "綠", "Green", "グリーン", "초록", "Verde", "Vert", "Grün", "Зелёный" },
            new[] { "紫", "紫", "Purple", "パープル", "보라", "Morado", "Violet", "Lila", "Фиолетовый" },
            new[] { "橙", "橙", "Orange", "オレンジ", "주황", "Naranja", "Orange", "Orange", "Оранжевый" },
            new[] { "粉", "粉", "Pink", "ピンク", "분홍", "Rosa", "Rose", "Rosa", "Розовый" },

            // module names
            new[] { "内存", "記憶體", "Memory", "メモリ", "메모리", "Memoria", "Mémoire", "Speicher", "Память" },
            new[] { "独显", "獨顯", "dGPU", "dGPU", "외장 GPU", "GPU dedicada", "GPU dédié", "dGPU", "Дискр. GPU" },
            new[] { "硬盘剩余", "硬碟剩餘", "Disk free", "ディスク空き", "디스크 여유", "Disco libre", "Disque libre", "Datenträger frei", "Свободно на диске" },

            // loading placeholders
            new[] { "{0} 线程", "{0} 執行緒", "{0} threads", "{0} スレッド", "{0} 스레드", "{0} hilos", "{0} threads", "{0} Threads", "{0} потоков" },
            new[] { "读取失败", "讀取失敗", "Read failed", "読み取り失敗", "읽기 실패", "Error de lectura", "Échec de lecture", "Lesefehler", "Ошибка чтения" },

            // hard disk
            new[] { "已用 {0}% · 可用 {1} GB", "已用 {0}% · 可用 {1} GB", "{0}% used · {1} GB free", "使用 {0}% · 空き {1} GB", "사용 {0}% · 여유 {1} GB", "{0}% usado · {1} GB libres", "{0} % utilisé · {1} Go libres", "{0} % belegt · {1} GB frei", "Занято {0}% · свободно {1} ГБ" },
            new[] { "没有找到本地硬盘", "找不到本機硬碟", "No local drive found", "ローカルドライブなし", "로컬 드라이브 없음", "Sin unidades locales", "Aucun disque local", "Kein lokales Laufwerk", "Локальные диски не найдены" },
            new[] { "{0} 共 {1} GB · 已用 {2}%", "{0} 共 {1} GB · 已用 {2}%", "{0} {1} GB total · {2}% used", "{0} 合計 {1} GB · 使用 {2}%", "{0} 총 {1} GB · 사용 {2}%", "{0} {1} GB en total · {2}% usado", "{0} {1} Go au total · {2} % utilisé", "{0} {1} GB gesamt · {2} % belegt", "{0} всего {1} ГБ · занято {2}%" },

            // dedicated GPU
            new[] { "没有找到独立显卡", "找不到獨立顯卡", "No dedicated GPU found", "dGPU が見つかりません", "외장 GPU 없음", "Sin GPU dedicada", "Aucun GPU dédié", "Keine dGPU gefunden", "Дискретный GPU не найден" },
            new[] { "正在重新识别显卡…", "正在重新識別顯卡…", "Re-detecting GPU…", "GPU を再検出中…", "GPU 다시 찾는 중…", "Detectando GPU…", "Détection du GPU…", "GPU wird erkannt…", "Поиск GPU…" },
            new[] { "{0} · 显存已用 {1}%", "{0} · 顯示記憶體已用 {1}%", "{0} · {1}% memory used", "{0} · メモリ使用 {1}%", "{0} · 메모리 사용 {1}%", "{0} · {1}% de memoria", "{0} · {1} % de mémoire", "{0} · {1} % Speicher", "{0} · память {1}%" },
            new[] { "最忙的显卡", "最忙的顯卡", "Busiest GPU", "最も忙しい GPU", "가장 바쁜 GPU", "GPU más ocupada", "GPU le plus chargé", "Aktivste GPU", "Самый загруженный GPU" },
            new[] { "{0} · 专用显存 {1} GB", "{0} · 專用顯示記憶體 {1} GB", "{0} · {1} GB dedicated", "{0} · 専用 {1} GB", "{0} · 전용 {1} GB", "{0} · {1} GB dedicada", "{0} · {1} Go dédiés", "{0} · {1} GB dediziert", "{0} · выделено {1} ГБ" },
            new[] { "没有找到 NVIDIA 显卡", "找不到 NVIDIA 顯卡", "No NVIDIA GPU found", "NVIDIA GPU なし", "NVIDIA GPU 없음", "Sin GPU NVIDIA", "Aucun GPU NVIDIA", "Keine NVIDIA-GPU", "GPU NVIDIA не найден" },
            new[] { "本机不支持读取风扇转速", "本機不支援讀取風扇轉速", "Fan speed can't be read here", "ファン速度は取得できません", "팬 속도를 읽을 수 없음", "Velocidad no disponible", "Vitesse illisible ici", "Lüfterdrehzahl nicht lesbar", "Скорость вентилятора недоступна" },

            // reset state
            new[] { "已重置", "已重置", "reset", "リセット済み", "초기화됨", "reiniciado", "réinitialisé", "zurückgesetzt", "сброшено" },
            new[] { "尚未开始计时", "尚未開始計時", "Not started yet", "未開始", "시작 전", "Aún no empieza", "Pas encore démarré", "Noch nicht gestartet", "Ещё не начался" },

            // relative dates and times
            new[] { "今天", "今天", "Today", "今日", "오늘", "Hoy", "Aujourd'hui", "Heute", "Сегодня" },
            new[] { "明天", "明天", "Tomorrow", "明日", "내일", "Mañana", "Demain", "Morgen", "Завтра" },
            new[] { "{0} {1} 重置", "{0} {1} 重置", "Resets {0} {1}", "{0} {1} にリセット", "{0} {1} 초기화", "Se reinicia {0} {1}", "Réinit. {0} {1}", "Reset {0} {1}", "Сброс {0} {1}" },
            new[] { "刚刚", "剛剛", "just now", "たった今", "방금", "ahora", "à l'instant", "gerade eben", "только что" },
            new[] { "{0} 秒前", "{0} 秒前", "{0}s ago", "{0} 秒前", "{0}초 전", "hace {0} s", "il y a {0} s", "vor {0} s", "{0} с назад" },
            new[] { "{0} 分钟前", "{0} 分鐘前", "{0} min ago", "{0} 分前", "{0}분 전", "hace {0} min", "il y a {0} min", "vor {0} Min.", "{0} мин назад" },
            new[] { "{0} 小时前", "{0} 小時前", "{0} h ago", "{0} 時間前", "{0}시간 전", "hace {0} h", "il y a {0} h", "vor {0} Std.", "{0} ч назад" },

            // window status
            new[] { "已用完", "已用完", "Used up", "使い切り", "소진", "Agotado", "Épuisé", "Aufgebraucht", "Исчерпан" },
            new[] { "正常", "正常", "OK", "正常", "정상", "OK", "OK", "OK", "Норма" },

            // short window labels
            new[] { "读取中", "讀取中", "Loading", "読み込み中", "불러오는 중", "Cargando", "Chargement", "Lädt", "Загрузка" },
            new[] { "未安装", "未安裝", "Not installed", "未インストール", "미설치", "No instalado", "Non installé", "Nicht installiert", "Не установлен" },
            new[] { "需要登录", "需要登入", "Sign-in needed", "ログインが必要", "로그인 필요", "Requiere sesión", "Connexion requise", "Anmeldung nötig", "Нужен вход" },
            new[] { "令牌过期", "權杖過期", "Token expired", "トークン期限切れ", "토큰 만료", "Token caducado", "Jeton expiré", "Token abgelaufen", "Токен истёк" },
            new[] { "稍后重试", "稍後重試", "Retry later", "後で再試行", "나중에 재시도", "Reintentar luego", "Réessayer plus tard", "Später erneut", "Повтор позже" },
            new[] { "未装", "未裝", "N/A", "未導入", "미설치", "N/D", "N/D", "n. v.", "нет" },
            new[] { "登录", "登入", "Login", "ログイン", "로그인", "Sesión", "Login", "Login", "Вход" },
            new[] { "过期", "過期", "Expired", "期限切れ", "만료", "Caducó", "Expiré", "Abgel.", "Истёк" },
            new[] { "限流", "限流", "Limited", "制限中", "제한", "Límite", "Limité", "Limit", "Лимит" },
            new[] { "错误", "錯誤", "Error", "エラー", "오류", "Error", "Erreur", "Fehler", "Ошибка" },

            // window names
            new[] { "Claude 桌面版", "Claude 桌面版", "Claude Desktop", "Claude デスクトップ", "Claude 데스크톱", "Claude Desktop", "Claude Desktop", "Claude Desktop", "Claude Desktop" },
            new[] { "官方接口", "官方介面", "Official API", "公式 API", "공식 API", "API oficial", "API officielle", "Offizielle API", "Официальный API" },

            // Claude errors
            new[] { "没有找到 Claude Code 的登录信息", "找不到 Claude Code 的登入資訊", "No Claude Code sign-in found", "Claude Code のログイン情報がありません", "Claude Code 로그인 정보 없음", "No hay sesión de Claude Code", "Connexion Claude Code introuvable", "Keine Claude-Code-Anmeldung", "Вход в Claude Code не найден" },
            new[] { "Claude Code 未登录，运行 claude 登录后即可显示", "Claude Code 未登入，執行 claude 登入後即可顯示", "Claude Code isn't signed in; run claude to sign in", "Claude Code 未ログイン。claude を実行してログイン", "Claude Code 미로그인. claude 실행 후 로그인", "Claude Code sin sesión; ejecuta claude", "Claude Code non connecté ; lancez claude", "Claude Code nicht angemeldet; claude starten", "Нет входа в Claude Code; запустите claude" },
            new[] { "令牌已过期，使用一次 Claude Code 即可自动续期", "權杖已過期，使用一次 Claude Code 即可自動續期", "Token expired; use Claude Code once to renew it", "トークン期限切れ。Claude Code を一度使うと更新", "토큰 만료. Claude Code를 한 번 쓰면 갱신", "Token caducado; usa Claude Code para renovarlo", "Jeton expiré ; utilisez Claude Code pour le renouveler", "Token abgelaufen; Claude Code einmal nutzen", "Токен истёк; запустите Claude Code" },
            new[] { "请求过于频繁，{0}后重试", "請求過於頻繁，{0}後重試", "Too many requests; retry in {0}", "リクエスト過多。{0}後に再試行", "요청이 너무 많음. {0} 후 재시도", "Demasiadas solicitudes; reintento en {0}", "Trop de requêtes ; nouvel essai dans {0}", "Zu viele Anfragen; neuer Versuch in {0}", "Слишком много запросов; повтор через {0}" },
            new[] { "登录已失效，请在 Claude Code 中重新登录", "登入已失效，請在 Claude Code 中重新登入", "Sign-in expired; sign in again in Claude Code", "ログイン切れ。Claude Code で再ログイン", "로그인 만료. Claude Code에서 다시 로그인", "Sesión caducada; entra de nuevo en Claude Code", "Connexion expirée ; reconnectez-vous dans Claude Code", "Anmeldung abgelaufen; in Claude Code neu anmelden", "Вход истёк; войдите снова в Claude Code" },
            new[] { "服务器返回 {0}", "伺服器回傳 {0}", "Server returned {0}", "サーバー応答 {0}", "서버 응답 {0}", "El servidor devolvió {0}", "Le serveur a renvoyé {0}", "Server meldet {0}", "Сервер вернул {0}" },

            // Codex
            new[] { "没有找到 Codex 的登录信息", "找不到 Codex 的登入資訊", "No Codex sign-in found", "Codex のログイン情報がありません", "Codex 로그인 정보 없음", "No hay sesión de Codex", "Connexion Codex introuvable", "Keine Codex-Anmeldung", "Вход в Codex не найден" },
            new[] { "Codex 未登录，运行 codex login 后即可显示", "Codex 未登入，執行 codex login 後即可顯示", "Codex isn't signed in; run codex login", "Codex 未ログイン。codex login を実行", "Codex 미로그인. codex login 실행", "Codex sin sesión; ejecuta codex login", "Codex non connecté ; lancez codex login", "Codex nicht angemeldet; codex login ausführen", "Нет входа в Codex; выполните codex login" },
            new[] { "Codex 正在使用 API Key，没有订阅额度可显示", "Codex 正在使用 API Key，沒有訂閱額度可顯示", "Codex uses an API key; no plan limits to show", "Codex は API キー使用中。表示する上限なし", "Codex가 API 키 사용 중. 표시할 한도 없음", "Codex usa una clave API; no hay límites", "Codex utilise une clé API ; aucun quota", "Codex nutzt einen API-Schlüssel; keine Limits", "Codex использует API-ключ; лимитов нет" },
            new[] { "登录已失效，运行 codex login 重新登录", "登入已失效，執行 codex login 重新登入", "Sign-in expired; run codex login again", "ログイン切れ。codex login を再実行", "로그인 만료. codex login 다시 실행", "Sesión caducada; ejecuta codex login", "Connexion expirée ; relancez codex login", "Anmeldung abgelaufen; codex login erneut", "Вход истёк; снова выполните codex login" },

            // network errors
            new[] { "连接超时，检查网络或代理", "連線逾時，請檢查網路或代理", "Timed out; check network or proxy", "タイムアウト。ネットワークかプロキシを確認", "시간 초과. 네트워크나 프록시 확인", "Tiempo agotado; revisa red o proxy", "Délai dépassé ; vérifiez réseau ou proxy", "Zeitüberschreitung; Netz/Proxy prüfen", "Тайм-аут; проверьте сеть или прокси" },
            new[] { "无法解析域名，检查网络或代理", "無法解析網域，請檢查網路或代理", "Can't resolve host; check network or proxy", "名前解決に失敗。ネットワークかプロキシを確認", "도메인 확인 실패. 네트워크나 프록시 확인", "No se resuelve el dominio; revisa red o proxy", "Domaine introuvable ; vérifiez réseau ou proxy", "Host nicht auflösbar; Netz/Proxy prüfen", "Хост не найден; проверьте сеть или прокси" },
            new[] { "网络错误：{0}", "網路錯誤：{0}", "Network error: {0}", "ネットワークエラー：{0}", "네트워크 오류: {0}", "Error de red: {0}", "Erreur réseau : {0}", "Netzwerkfehler: {0}", "Ошибка сети: {0}" }
        });
    }
}
