/*
 * Translates the lines read from stdin with the translator settings.json selects, and prints one
 * line for each. It builds the app's own service provider (AppServices) over the shipped defaults
 * and the settings file given as the first argument (the user's settings.json by default).
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TransLens;
using TransLens.Modules;

var configuration = new ConfigurationBuilder().AddTransLensSettings(args.Length > 0 ? Path.GetFullPath(args[0]) : null).Build();
using var provider = new ServiceCollection().AddTransLens(configuration).BuildServiceProvider();
using var scope = provider.CreateScope();
var translator = scope.ServiceProvider.GetRequiredService<ITranslateModule>();

var lines = new List<TextInfo>();
while (Console.ReadLine() is { } line)
    lines.Add(new TextInfo(line));
foreach (var translation in await translator.TranslateAsync([.. lines]))
    Console.WriteLine(translation);
