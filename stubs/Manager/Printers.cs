// Stand-in for the Kodak and DNP photo printer handlers of the Manager library (no printer here):
// paper left is a counter kept in a file, and each print job is copied into a spool folder.
using System;
using System.IO;

namespace Manager
{
    /// <summary>
    /// Yazıcı işleminin sonucu: başarı, kalan kağıt ve mesaj.
    /// </summary>
    public class PrinterResult
    {
        public bool Success { get; set; }

        public int Count { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Baskıları %LOCALAPPDATA%\SelfUI\Spool klasörüne koyan, kalan kağıdı orada bir dosyada tutan yazıcı.
    /// </summary>
    internal class SpoolPrinter
    {
        // Sayaç dosyası yoksa yazıcıya yeni (dolu) bir rulo takılmış sayılır.
        private const int FullRoll = 400;

        private static readonly object Sync = new object();

        private readonly string _name;

        public SpoolPrinter(string name)
        {
            _name = name;
        }

        public static string SpoolFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Spool"); }
        }

        private string CounterPath
        {
            get { return Path.Combine(SpoolFolder, _name + ".paper"); }
        }

        public PrinterResult Check()
        {
            lock (Sync)
            {
                try
                {
                    int count = ReadCount();
                    return new PrinterResult { Success = true, Count = count, Message = count > 0 ? "Yazıcı hazır." : "Yazıcıda kağıt kalmadı." };
                }
                catch (Exception ex)
                {
                    return new PrinterResult { Success = false, Message = "Yazıcı okunamadı: " + ex.Message };
                }
            }
        }

        public PrinterResult Print(string jpgPath, int copies, bool multiCut)
        {
            lock (Sync)
            {
                try
                {
                    if (string.IsNullOrEmpty(jpgPath) || !File.Exists(jpgPath))
                        return new PrinterResult { Success = false, Message = "Baskı dosyası bulunamadı." };
                    if (copies <= 0)
                        return new PrinterResult { Success = false, Message = "Geçersiz kopya sayısı." };

                    int count = ReadCount();
                    if (count < copies)
                        return new PrinterResult { Success = false, Count = count, Message = "Yazıcıda yeterli kağıt yok." };

                    string spoolName = $"{_name}_{DateTime.Now:yyyyMMddHHmmssfff}_{copies}x{(multiCut ? "_cut" : "")}_{Guid.NewGuid():N}.jpg";
                    File.Copy(jpgPath, Path.Combine(SpoolFolder, spoolName));

                    count -= copies;
                    File.WriteAllText(CounterPath, count.ToString());
                    return new PrinterResult { Success = true, Count = count, Message = "Baskı kuyruğa alındı." };
                }
                catch (Exception ex)
                {
                    return new PrinterResult { Success = false, Message = "Baskı hatası: " + ex.Message };
                }
            }
        }

        private int ReadCount()
        {
            Directory.CreateDirectory(SpoolFolder);
            if (!File.Exists(CounterPath))
                File.WriteAllText(CounterPath, FullRoll.ToString());
            return int.Parse(File.ReadAllText(CounterPath).Trim());
        }
    }
}

namespace Manager.KodakHandlers
{
    /// <summary>
    /// Kodak fotoğraf yazıcısı.
    /// </summary>
    public static class KodakHandler
    {
        private static readonly SpoolPrinter Printer = new SpoolPrinter("KODAK");

        public static PrinterResult Check()
        {
            return Printer.Check();
        }

        public static PrinterResult Print(string jpgPath, int copies, bool multiCut)
        {
            return Printer.Print(jpgPath, copies, multiCut);
        }
    }
}

namespace Manager.DnpHandlers
{
    /// <summary>
    /// DNP fotoğraf yazıcısı.
    /// </summary>
    public static class DnpHandler
    {
        private static readonly SpoolPrinter Printer = new SpoolPrinter("DNP");

        public static PrinterResult Check()
        {
            return Printer.Check();
        }

        public static PrinterResult Print(string jpgPath, int copies, bool multiCut)
        {
            return Printer.Print(jpgPath, copies, multiCut);
        }
    }
}
