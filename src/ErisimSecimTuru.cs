/*
 * Declares three access choices with fixed integer values; an uninitialized field of this type
 * defaults to Yok (0).
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using ClosedXML.Excel;
using ExcelDataReader;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace DersProgrami
{
    public enum ErisimSecimTuru
    {
        Yok = 0,
        Demo = 1,
        Lisans = 2
    }
}
