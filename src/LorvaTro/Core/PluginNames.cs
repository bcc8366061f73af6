/*
 * Maps plugin codes to fixed Russian display titles and descriptions, and falls back to the code
 * or the server's text when a code is not in the table.
 */
using System;
using System.Collections.Generic;

namespace LorvaTro.Core
{
    /// <summary>
    /// Название и описание для кода.
    /// </summary>
    public static class PluginNames
    {
        /// <summary>
        /// Lookup ignores case, so "sumvol" finds the "SumVol" row; each array holds the title at
        /// index 0 and the description at index 1.
        /// </summary>
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "SumLineProp",   new[] { "Сумма длин",            "Длины линий, полилиний и дуг" } },
            { "SumAreaProp",   new[] { "Сумма площадей",        "Площади замкнутых контуров и штриховок" } },
            { "Sum3D",         new[] { "Сумма объёмов 3D",      "Суммарный объём 3D-тел" } },
            { "ReportXYZ",     new[] { "Список координат",      "Координаты X, Y, Z точек и вершин" } },
            { "TextEditorPlugin", new[] { "Редактор текста",      "Тексты, размеры и выноски разом" } },
            { "EditXYZ",       new[] { "Редактор XYZ",          "Координаты объектов — правкой в таблице" } },
            { "SumVol",        new[] { "Земляные работы",       "Объёмы котлованов и траншей" } },
            { "VolumeByViews", new[] { "Объём по видам",         "Объём тела по его видам на чертеже" } },
            { "WasteVol",      new[] { "Вместимость полигона",  "Экспресс-подсчёт вместимости полигона ТКО" } },
            { "WasteWater",    new[] { "Поверхностный сток",    "Дождевые и талые стоки с полигона ТКО" } },
            { "WasteFiltr",    new[] { "Фильтрат",              "Фильтрационные стоки полигона ТКО" } },
            { "WasteGas",      new[] { "Дегазация",             "Обоснование параметров системы дегазации" } },
            { "CalloutPlugin", new[] { "Трассировка сетей",     "Расстановка уклонов и подписей на трубопроводе" } },
            { "CulcRebar",     new[] { "Армирование плит",      "Сетки и стержни по контуру плиты, спецификация с массой арматуры и объёмом бетона" } },
            { "SELDEVAN Ribbon",  new[] { "Вкладка Seldevan",         "Вкладка Seldevan на ленте AutoCAD: запуск плагинов и окно «Лицензии»" } },
        };

        public static string Title(string code)
        {
            string[] known;
            // A null code is looked up as an empty string, which is not in the table, so null
            // itself is returned; an unknown code is returned unchanged.
            return Known.TryGetValue(code ?? "", out known) ? known[0] : code;
        }

        /// <summary>Описание из таблицы, а если кода в ней нет — то, что прислал сервер.</summary>
        public static string Summary(string code, string serverDescription)
        {
            string[] known;
            // The table text wins over the server's text even when the server sends a description.
            return Known.TryGetValue(code ?? "", out known) ? known[1] : serverDescription;
        }
    }
}
