using System;
using System.IO;
using System.Globalization;

namespace Conv
{
    class Program
    {
        /// <summary>
        /// Returns 0 on success, 1 when more than 256 colours are needed, and 2 on any exception.
        /// Each run of 4 input bytes after the 128-byte header becomes one index byte in the
        /// output.
        /// </summary>
        static int l_Convert(string pathSource, string pathOut, string pathOutPallete, int tolerance)
        {
            // Индекс, указывающий на свободный элемент в палитре
            int LenPlt = 128;
            // The palette is 128 header bytes followed by 256 four-byte entries, 1152 bytes in
            // total. LenPlt is the byte offset of the next free entry.
            try
            {
                // Массив палитры
                byte[] Plt = new byte[1152];

                // Входной массив
                byte[] dI;

                // Выходной массив
                byte[] dO = new byte[128];

                // Читаем входной файл
                using (FileStream SourceStream = new FileStream(pathSource, FileMode.Open, FileAccess.Read))
                {
                    // Loops because Read may return fewer bytes than requested.
                    dI = new byte[SourceStream.Length];
                    int Len = (int)SourceStream.Length;
                    int i = 0;
                    while (Len > 0)
                    {
                        int j = SourceStream.Read(dI, i, Len);
                        if (j == 0)
                        {
                            break;
                        }
                        i += j;
                        Len -= j;
                    }
                }

                // Формируем заголовки выходного и выходного паллетного файла
                string temp = "444453207C00000007100800";
                string PltH = "000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000020000000000002000000000008000000FF0000000000000000000000000000000010000000000000000000000000000000000000";
                for (int i = 0; i < 12; i++)
                {
                    dO[i] = byte.Parse(temp.Substring(i * 2, 2), NumberStyles.HexNumber);
                }
                for (int i = 0; i < 8; i++)
                {
                    // Bytes 12–19 of the output header are copied unchanged from the source
                    // header. The other 120 bytes come from the hex strings.
                    dO[12 + i] = dI[12 + i];
                }
                for (int i = 0; i < 108; i++)
                {
                    dO[20 + i] = byte.Parse(PltH.Substring(i * 2, 2), NumberStyles.HexNumber);
                }

                temp = "444453207C000000071008000100000000040000000400000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000020000000000002000000000008000000FF0000000000000000000000000000000010000000000000000000000000000000000000";
                for (int i = 0; i < 128; i++)
                {
                    Plt[i] = byte.Parse(temp.Substring(i * 2, 2), NumberStyles.HexNumber);
                }

                // Конвертируем байты и формируем палитру
                using (FileStream OutStream = new FileStream(pathOut, FileMode.Create, FileAccess.Write))
                {
                    // Записываем заголовок выходного файла
                    OutStream.Write(dO, 0, dO.Length);

                    // Пробегаем все байты, начиная с 128-го
                    for (int i = 128; i < dI.Length; i += 4)
                    {
                        // Ноль означает, что цвет в палитре не найден
                        int findIndex = 0;
                        // Начинаем просмотр палитры с 128-го байта
                        int j;
                        // Scans only the filled part of the palette, from offset 128 up to LenPlt.
                        // When several entries fall within the tolerance, the last match wins,
                        // because the loop keeps overwriting findIndex.
                        for (j = 128; j < LenPlt; j += 4)
                        {
                            // Ищем подходящий цвет с учетом допуска.
                            if ((Math.Abs(Plt[j] - dI[i + 3]) < tolerance + 1) &&
                                (Math.Abs(Plt[j + 1] - dI[i + 2]) < tolerance + 1) &&
                                (Math.Abs(Plt[j + 2] - dI[i + 1]) < tolerance + 1) &&
                                (Math.Abs(Plt[j + 3] - dI[i]) < tolerance + 1))
                            {
                                findIndex = j;
                            }
                        }
                        // В случае неудачи - просто добавляем цвет в палитру
                        if (findIndex == 0)
                        {
                            // The limit check comes before the new entry is written, so the last
                            // entry, at offset 1148, is still accepted. For the 257th colour
                            // LenPlt is already 1152, which is more than 1151, so the method
                            // returns without writing past the end of the palette.
                            // Если длина листа превысила максимальный размер (учитывая, что элемент палитры четырехбайтовый)
                            if (LenPlt > 1151)
                            {
                                // Code 1 means the palette overflowed. Main relies on this value
                                // to raise the tolerance and try again. The output file has
                                // already been partly written, and the palette file is not written
                                // at all.
                                return 1;
                            }

                            // Each palette entry stores the pixel's four bytes in reverse order:
                            // byte i+3 goes first and byte i goes last. The comparison in the
                            // search loop uses this same reversed order.
                            Plt[LenPlt] = dI[i + 3];
                            Plt[LenPlt + 1] = dI[i + 2];
                            Plt[LenPlt + 2] = dI[i + 1];
                            Plt[LenPlt + 3] = dI[i];

                            // Указываем найденным индексом - добавленный присваиваем искомому, а длину листа палитры увеличиваем
                            findIndex = LenPlt;
                            LenPlt += 4;
                        }

                        // Записывем индекс цвета
                        // The index is the entry's offset minus 128, divided by 4. For example,
                        // offset 136 gives (136 − 128) / 4 = 2, which is always in the range
                        // 0–255.
                        OutStream.WriteByte((byte)((findIndex - 128) / 4));
                    }
                    OutStream.Close();
                }

                // Записываем палитру в файл
                using (FileStream PltStream = new FileStream(pathOutPallete, FileMode.Create, FileAccess.Write))
                {
                    // The full 1152-byte palette is always written. Unused entries stay zero.
                    PltStream.Write(Plt, 0, Plt.Length);
                }

                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 2;
            }
        }

        static void Main(string[] args)
        {
            string pathSource = @"in.dds";
            string pathOut = @"out.dds";
            string pathOutPallete = @"out_pl.dds";
            int tolerance = 0;
            if (args.Length>0)
            {
                pathSource = args[0];
                // Throws if the path has no '.', because LastIndexOf returns -1.
                string pathSource_Temp = pathSource.Substring(0, pathSource.LastIndexOf("."));
                // A name ending in "_ARGB_ru" loses that suffix. For example, "a_ARGB_ru.dds"
                // gives "a.dds" and "a_plt.dds". Any other name gets "_OUT" and "_OUT_plt"
                // appended.
                if ((pathSource_Temp.Length > 8) && (pathSource_Temp.Substring(pathSource_Temp.Length - 8) == "_ARGB_ru"))
                {
                    pathOut = pathSource_Temp.Substring(0, pathSource_Temp.Length - 8) + pathSource.Substring(pathSource.LastIndexOf("."));
                    pathOutPallete = pathSource_Temp.Substring(0, pathSource_Temp.Length - 8) + "_plt" + pathSource.Substring(pathSource.LastIndexOf("."));
                }
                else
                {
                    pathOut = pathSource_Temp + "_OUT" + pathSource.Substring(pathSource.LastIndexOf("."));
                    pathOutPallete = pathSource_Temp + "_OUT_plt" + pathSource.Substring(pathSource.LastIndexOf("."));
                }
                if (args.Length>1)
                {
                    tolerance = int.Parse(args[1]);
                }
                // A tolerance of -1 means automatic mode. Conversion starts at 0, and the
                // tolerance goes up by 1 each time the palette overflows. The loop stops on any
                // result other than 1, including the error code 2.
                if (tolerance == -1)
                {
                    int i = 0;
                    while (l_Convert(pathSource, pathOut, pathOutPallete, i) == 1)
                    {
                        i++;
                        Console.WriteLine("Палитра не была сформирована. Увеличиваем допуск до " + i.ToString());
                    }
                    return;
                }

                if (l_Convert(pathSource, pathOut, pathOutPallete, tolerance) == 1)
                {
                    Console.WriteLine("Палитра превысила максимальный размер");
                    return;
                }
            }
            else
            {
                Console.WriteLine("Не указан файл. Использование утилиты - conv.exe <файл> [допуск]");
                Console.WriteLine("Для продолжения нажмите любую клавишу...");
                Console.ReadKey();
            }
        }
    }
}
