using System;
using System.IO;
using System.Runtime.Serialization.Json;
using Autodesk.Revit.ApplicationServices;
using SyleBex.Domain.Bim.Rfa.Recipe;
using SyleBex.RevitAddin;

namespace SyleBex.Tests
{
    /// <summary>Спільне для тестів: застосунок-заміна Revit, тимчасові теки й зразковий рецепт.</summary>
    internal static class Support
    {
        /// <summary>Тека шаблонів заміни Revit поруч зі збіркою тестів.</summary>
        public static string Templates => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");

        public static Application NewApp(string version = "2024", string templates = null) =>
            new Application(version, version + ".0.0", templates ?? Templates);

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SyleBex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Зразковий рецепт Data/terminal.json (тіло з отвором, диск, тетраедр, два конектори).</summary>
        public static FamilyRecipe Sample() =>
            RecipeFile.Parse(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "terminal.json")));

        /// <summary>Пише рецепт у файл JSON у теці й повертає шлях.</summary>
        public static string Write(FamilyRecipe recipe, string folder, string name = "recipe.json")
        {
            string path = Path.Combine(folder, name);
            using (var stream = File.Create(path))
            {
                new DataContractJsonSerializer(typeof(FamilyRecipe)).WriteObject(stream, recipe);
            }
            return path;
        }

        /// <summary>Збирає рецепт у новій теці без відкритого проєкту, якщо його не дано.</summary>
        public static ExecResult Build(FamilyRecipe recipe, Application app = null, Autodesk.Revit.DB.Document project = null, Func<string> pickTemplate = null)
        {
            string folder = TempDir();
            return RecipeExecutor.Run(app ?? NewApp(), project, Write(recipe, folder), folder, pickTemplate, new ExecLog());
        }
    }
}
