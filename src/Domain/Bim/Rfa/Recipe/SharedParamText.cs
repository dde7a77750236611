using System;
using System.Collections.Generic;
using System.Text;

namespace SyleBex.Domain.Bim.Rfa.Recipe
{
    /// <summary>Рядок файла спільних параметрів: GUID, назва й тип даних.</summary>
    public sealed class SharedParamRow
    {
        /// <summary>Ініціалізує рядок спільного параметра.</summary>
        public SharedParamRow(Guid guid, string name, string dataType)
        {
            Guid = guid;
            Name = name;
            DataType = dataType;
        }

        /// <summary>GUID параметра.</summary>
        public Guid Guid { get; }

        /// <summary>Назва параметра.</summary>
        public string Name { get; }

        /// <summary>DATATYPE параметра (TEXT | URL).</summary>
        public string DataType { get; }
    }

    /// <summary>
    /// Текст файла спільних параметрів Revit: заголовок META, одна група й рядки PARAM,
    /// закодовані в UTF-16 LE з BOM.
    /// </summary>
    public static class SharedParamText
    {
        /// <summary>ID групи у файлі.</summary>
        public const int GroupId = 1;

        /// <summary>Назва групи у файлі.</summary>
        public const string GroupName = "SyleBex";

        /// <summary>Пише файл спільних параметрів для заданих рядків.</summary>
        public static byte[] Write(IEnumerable<SharedParamRow> rows)
        {
            var sb = new StringBuilder();
            sb.Append("# This is a Revit shared parameter file.").Append("\r\n");
            sb.Append("# Do not edit manually.").Append("\r\n");
            sb.Append("*META\tVERSION\tMINVERSION").Append("\r\n");
            sb.Append("META\t2\t1").Append("\r\n");
            sb.Append("*GROUP\tID\tNAME").Append("\r\n");
            sb.Append("GROUP\t").Append(GroupId).Append('\t').Append(GroupName).Append("\r\n");
            sb.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE").Append("\r\n");

            foreach (var row in rows)
            {
                sb.Append("PARAM\t")
                  .Append(row.Guid.ToString("D")).Append('\t')
                  .Append(row.Name).Append('\t')
                  .Append(row.DataType)
                  .Append("\t\t")            // DATACATEGORY порожня
                  .Append(GroupId).Append("\t") // GROUP
                  .Append("1")              // VISIBLE
                  .Append("\t\t")            // DESCRIPTION порожній
                  .Append("1")               // USERMODIFIABLE
                  .Append("\r\n");
            }

            var utf16 = new UnicodeEncoding(bigEndian: false, byteOrderMark: true);
            byte[] preamble = utf16.GetPreamble();
            byte[] body = utf16.GetBytes(sb.ToString());
            var result = new byte[preamble.Length + body.Length];
            Buffer.BlockCopy(preamble, 0, result, 0, preamble.Length);
            Buffer.BlockCopy(body, 0, result, preamble.Length, body.Length);
            return result;
        }

        /// <summary>
        /// DATATYPE спільного параметра для <see cref="ParamSpec.Spec"/>: Text і Url;
        /// для решти — null.
        /// </summary>
        public static string DataTypeOf(string spec) => spec switch
        {
            "Text" => "TEXT",
            "Url"  => "URL",
            _ => null
        };

        /// <summary>
        /// Рядки для всіх параметрів рецепта, що мають SharedGuid, з їхніми назвами й
        /// DataType (<see cref="DataTypeOf"/>).
        /// </summary>
        public static List<SharedParamRow> FromRecipe(FamilyRecipe recipe)
        {
            var rows = new List<SharedParamRow>();
            foreach (var p in recipe.Parameters)
            {
                if (p.SharedGuid == null)
                    continue;
                string dataType = DataTypeOf(p.Spec)
                    ?? throw new InvalidOperationException(
                        $"Spec «{p.Spec}» не має DATATYPE для «{p.Name}» (рецепт мав спершу пройти RecipeRules.Structure)");
                rows.Add(new SharedParamRow(new Guid(p.SharedGuid), p.Name, dataType));
            }
            return rows;
        }
    }
}
