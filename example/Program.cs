// Console host for the Cryo plug-in: it does the host application's part with the stand-ins from stubs/
// and reads commands from standard input, one a line (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using Maps.Common.EventAggregatorTypes;
using Maps.Host;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Cryo;
using Rendario.Applications.Perseus.Plugin.Cryo.ViewModels;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using Color = System.Windows.Media.Color;

namespace Cryo.Example
{
    internal static class Program
    {
        // The site panel and icon of each layer, built once by the layer's annotation manager.
        private static readonly Dictionary<Guid, object[]> panels = new Dictionary<Guid, object[]>();
        // Lines of these kinds still go to the host while a modal dialog is open.
        private static readonly string[] hostCommands = { "dialog", "answer", "stage", "microscope", "wd", "plane", "lock" };
        /// <summary>
        /// Shared by Run, Target and SelectedPanels, and set once at the start of Main.
        /// </summary>
        private static StandInHost host;
        private static CryoPlugin plugin;
        /// <summary>
        /// Content of the custom dialog that is open now, or null, in which case the dialog target
        /// throws; the handler in Main sets and clears it.
        /// </summary>
        private static object dialog;

        private static void Main(string[] args)
        {
            host = new StandInHost(args.FirstOrDefault(), Console.Out);
            host.Events.Subscribe(message =>
            {
                // Only import prompts are printed; other published messages are ignored here.
                if (message is LeicaDataImportPrompt prompt)
                {
                    Console.WriteLine("LeicaDataImportPrompt: directory " + prompt.DefaultDirectory);
                }
            });
            // A message dialog or prompt with no answer queued waits for the next line; the host ends with the input.
            host.Dialogs.ReadAnswer = () => Console.ReadLine() ?? End();
            // A modal custom dialog takes the other lines until it closes itself or "close" is typed.
            host.Dialogs.CustomContentHandler = content =>
            {
                dialog = content;
                string line;
                // The order matters: a dialog that closed itself during the last command ends the
                // loop before another line is read. Content without IClosing gives null, which
                // never equals true, so for it only end of input or close ends the loop. After end
                // of input, Main's own read also gets null and the program finishes.
                while ((content as IClosing)?.IsClosing != true && (line = Console.ReadLine()) != null && line.Trim() != "close")
                {
                    // Only the first space-separated word is checked: "lock on" goes to the host
                    // as typed, while "Note hi" becomes "dialog Note hi" and acts on the dialog
                    // content.
                    Run(hostCommands.Contains(line.Split(' ')[0]) ? line : "dialog " + line);
                }
                dialog = null;
            };
            plugin = new CryoPlugin(host.Locator);
            Console.WriteLine("Plug-in '{0}' started; project folder {1}", plugin.Name, host.Application.CurrentProject.FileSystemLocation);

            string command;
            // The command is trimmed, so " quit " also stops; end of input stops too.
            while ((command = Console.ReadLine()) != null && command.Trim() != "quit")
            {
                Run(command);
            }
        }

        /// <summary>
        /// Echoes the line, then splits it on spaces, dropping empty entries so repeated spaces do
        /// not count; the first word chooses the action. Any exception is printed instead of ending
        /// the loop, and the wait for background work runs afterwards in either case.
        /// </summary>
        private static void Run(string line)
        {
            Console.WriteLine("> " + line);
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Words from the third on, rejoined with single spaces: for "answer ok a  b" rest is
            // "a b".
            string rest = string.Join(" ", words.Skip(2));
            try
            {
                switch (words.FirstOrDefault())
                {
                    // A blank line has no words, but it still waits for background work below.
                    case null:
                        break;
                    case "answer":
                        // The result name is matched without regard to case, so ok and OK both
                        // work; with no third word the queued text is null, not empty.
                        host.Dialogs.Answer((MessageDialog.Result)Enum.Parse(typeof(MessageDialog.Result), words[1], true), rest.Length > 0 ? rest : null);
                        break;
                    case "select":
                        // Layers are numbered from 1 in creation order: select 2 takes
                        // CreatedLayers[1], and 0 or a number past the end throws.
                        host.Selection.SelectLayer(host.Layers.CreatedLayers[int.Parse(words[1]) - 1]);
                        break;
                    case "stage":
                        // Expects X, Y and Z in millimetres and rotation and tilt in degrees, with
                        // a point as the decimal separator whatever the system culture; fewer than
                        // five numbers fail on the index and are reported as an error.
                        double[] axes = words.Skip(1).Select(word => double.Parse(word, CultureInfo.InvariantCulture)).ToArray();
                        // Millimetres become micrometres: stage 1.5 0 2 0 30 moves X to 1500 µm
                        // and Z to 2000 µm at a 30 degree tilt.
                        host.Microscope.Stage.MoveToMechanical(null, new Position(Length.FromMicrometers(axes[0] * 1000), Length.FromMicrometers(axes[1] * 1000), Length.FromMicrometers(axes[2] * 1000), Angle.FromDegrees(axes[3]), Angle.FromDegrees(axes[4])));
                        break;
                    // Must stay above the plain microscope case, which would otherwise take the
                    // bare word and fail on words[1].
                    case "microscope" when words.Length == 1:
                        Print(host.Microscope.Stage);
                        foreach (string beam in new[] { "EBeam", "IBeam" })
                        {
                            // The names are fixed and parsed with case, so they must match
                            // SemBeamType's members exactly.
                            Console.WriteLine("WD {0} = {1}", beam, host.Microscope.Stage.GetWD((SemBeamType)Enum.Parse(typeof(SemBeamType), beam)));
                        }
                        break;
                    case "microscope":
                        // Any word other than connected disconnects.
                        host.Microscope.IsConnected = words[1] == "connected";
                        break;
                    case "wd":
                        // wd ebeam 4 sets the electron beam's WD to 4 mm, passed as 4000 µm; the
                        // beam name ignores case.
                        host.Microscope.Stage.SetWD((SemBeamType)Enum.Parse(typeof(SemBeamType), words[1], true), Length.FromMicrometers(double.Parse(words[2], CultureInfo.InvariantCulture) * 1000));
                        break;
                    case "plane":
                        host.Microscope.Stage.SamplePlaneTilt = Angle.FromDegrees(double.Parse(words[1], CultureInfo.InvariantCulture));
                        // plane 52 records a 52 degree sample plane and marks it as set.
                        host.Microscope.Stage.IsSamplePlaneSet = true;
                        break;
                    case "lock":
                        // Only the word on locks; any other word unlocks.
                        host.Lock.IsLocked = words[1] == "on";
                        break;
                    default:
                        // Any other first word names a target. On its own it prints the target;
                        // otherwise the second word is a member, and the rest, or null when there
                        // is none, is its argument.
                        object target = Target(words[0]);
                        if (words.Length == 1)
                        {
                            Print(target);
                        }
                        else
                        {
                            Use(target, words[1], words.Length > 2 ? rest : null);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Setters and methods called through reflection wrap their exceptions in
                // TargetInvocationException, so the inner message is the useful one.
                Console.WriteLine("error: " + (e is TargetInvocationException ? e.InnerException : e).Message);
            }
            // Lets drives and tilts started by the command finish, so their output comes before
            // the next command is read.
            AwaitBackgroundWork();
        }

        /// <summary>
        /// Resolves a command's first word to the object it acts on. site and icon belong to the
        /// selected layer, and itemN is the Nth timeline entry of its site panel, counted from 1 as
        /// Print numbers them, so item1 is TimelineItems[0]. A bare item, or a number out of range,
        /// throws and is reported by Run.
        /// </summary>
        private static object Target(string name)
        {
            switch (name)
            {
                case "menu": return plugin.MainMenu;
                case "toolbar": return plugin.Toolbar;
                case "settings": return plugin.MicroscopeSettings;
                case "context": return plugin.ViewerContextMenu;
                case "site": return SelectedPanels()[0];
                case "icon": return SelectedPanels()[1];
                case "dialog": return dialog ?? throw new InvalidOperationException("no dialog is open");
            }
            if (name.StartsWith("item"))
            {
                return ((SiteViewModel)SelectedPanels()[0]).TimelineItems[int.Parse(name.Substring(4)) - 1];
            }
            throw new ArgumentException("unknown target " + name);
        }

        /// <summary>
        /// The selected layer must be an annotation layer. Its panel pair is created on first use
        /// and then reused, so later commands see the same view models and their state; index 0 is
        /// the site panel and index 1 the icon.
        /// </summary>
        private static object[] SelectedPanels()
        {
            var layer = host.Selection.CurrentLayer as IAnnotationLayer ?? throw new InvalidOperationException("no site is selected");
            if (!panels.TryGetValue(layer.Guid, out object[] panel))
            {
                panel = new[] { layer.AnnotationManager.CreateViewModel(layer), layer.AnnotationManager.CreateIconViewModel(layer) };
                panels.Add(layer.Guid, panel);
            }
            return panel;
        }

        /// <summary>
        /// Prints each public readable property of the target. Timeline items are listed one per
        /// line with their text and time properties, and commands show whether they can run with no
        /// argument. Other collections are joined with commas, and anything else prints through its
        /// ToString.
        /// </summary>
        private static void Print(object target)
        {
            // Indexers are skipped, since GetValue without an index would throw.
            foreach (PropertyInfo property in target.GetType().GetProperties().Where(p => p.GetGetMethod() != null && p.GetIndexParameters().Length == 0))
            {
                object value = property.GetValue(target);
                if (value is IEnumerable<SiteTimelineItemViewModel> items)
                {
                    Console.WriteLine(property.Name + ":");
                    int n = 0;
                    foreach (SiteTimelineItemViewModel item in items)
                    {
                        // The count starts at 1 to match the itemN names that Target accepts.
                        Console.WriteLine("  item{0}: {1}", ++n, string.Join(", ", item.GetType().GetProperties()
                            .Where(p => p.PropertyType == typeof(string) || p.PropertyType == typeof(DateTime))
                            .Select(p => p.Name + " = " + p.GetValue(item))));
                    }
                }
                else if (value is ICommand command)
                {
                    Console.WriteLine("{0} = command, can execute {1}", property.Name, command.CanExecute(null));
                }
                else
                {
                    // Strings are collections of characters, so they are excluded here and print
                    // whole.
                    Console.WriteLine("{0} = {1}", property.Name, value is IEnumerable list && !(value is string) ? string.Join(", ", list.Cast<object>()) : value);
                }
            }
        }

        /// <summary>Executes a command, sets a property or calls a method without arguments.</summary>
        private static void Use(object target, string member, string argument)
        {
            PropertyInfo property = target.GetType().GetProperty(member);
            if (property != null && typeof(ICommand).IsAssignableFrom(property.PropertyType))
            {
                // As the view does, a command is pressed only while it and its button are enabled.
                var command = (ICommand)property.GetValue(target);
                // DeleteCommand gives Delete, so DeleteEnabled, IsDeleteEnabled and
                // DeleteCommandEnabled are looked up. Any of them that is a bool and false
                // disables the command; missing or non-bool ones are ignored.
                string name = member.EndsWith("Command") ? member.Substring(0, member.Length - "Command".Length) : member;
                if (!command.CanExecute(argument) || new[] { name + "Enabled", "Is" + name + "Enabled", name + "CommandEnabled" }
                    .Select(enabled => target.GetType().GetProperty(enabled))
                    .Any(enabled => enabled?.PropertyType == typeof(bool) && !(bool)enabled.GetValue(target)))
                {
                    Console.WriteLine(member + " is disabled");
                    return;
                }
                command.Execute(argument);
            }
            else if (property != null)
            {
                MethodInfo setter = property.GetSetMethod() ?? throw new InvalidOperationException(member + " cannot be set");
                // Color properties take #AARRGGBB text; other types are converted with the
                // invariant culture, so true or 2.5 work. Without an argument a string property is
                // set to null, while a Color or other value-type property fails.
                setter.Invoke(target, new[] { property.PropertyType == typeof(Color) ? DialogService.ParseColor(argument) : Convert.ChangeType(argument, property.PropertyType, CultureInfo.InvariantCulture) });
            }
            else
            {
                // Only a public method with no parameters is found, and any argument typed after
                // it is ignored; a void method gives null and prints nothing.
                MethodInfo method = target.GetType().GetMethod(member, Type.EmptyTypes) ?? throw new ArgumentException("unknown member " + member);
                object result = method.Invoke(target, null);
                if (result != null)
                {
                    Console.WriteLine("{0} = {1}", member, result);
                }
            }
        }

        /// <summary>
        /// Ends the process at once with exit code 0; the return only satisfies the type that the
        /// ?? in Main needs and is never reached.
        /// </summary>
        private static string End()
        {
            Console.WriteLine("end of input while a dialog waits for its answer");
            Environment.Exit(0);
            return null;
        }

        /// <summary>Drives, tilts and GIS run on the thread pool: waits until it has been idle for a while.</summary>
        private static void AwaitBackgroundWork()
        {
            // With every worker thread free, the available count equals the maximum; the port
            // counts are not used.
            ThreadPool.GetMaxThreads(out int maxWorkers, out int maxPorts);
            for (int idle = 0; idle < 5;)
            {
                Thread.Sleep(20);
                ThreadPool.GetAvailableThreads(out int workers, out int ports);
                // Five polls 20 ms apart must find the pool idle in a row, about 100 ms in all.
                // One busy poll resets the count, so work that ends at the third poll needs five
                // more quiet polls.
                idle = workers == maxWorkers ? idle + 1 : 0;
            }
        }
    }
}
