/*
 * Tracks a position in a fixed onboarding sequence and reports which setup tasks are done.
 * TutorialStep holds a step name and finds its successor in one shared static list, while
 * GetSetupSteps builds a fresh checklist by probing current application state.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Mivanix.EslControl
{
    public class TutorialStep
    {
        public string step;

        /// <summary>
        /// Lets a bare string stand wherever a TutorialStep is expected, which is how the step list
        /// is filled.
        /// </summary>
        public static implicit operator TutorialStep(string step) => new() { step = step };
        static LinkedList<TutorialStep> stepList = new LinkedList<TutorialStep>(new TutorialStep[] { "NewOrMigrate", "ConnectDatabase", "CSV", "CSVUpload", "CSVConfirm", "DatabaseChooseImportColumns", "DatabaseChooseUniqueIDColumn", "NeverShowAgain" });



        public TutorialStep Next()
        {
            var node = stepList.First;
            while (node != null && node.Value.step != step) node = node.Next;
            // On the last step, "NeverShowAgain", this returns that same step again; an unknown
            // name yields null.
            return node?.Next?.Value ?? node?.Value;
        }
    }

    public class SetupStep
    {
        public string step { get; set; }
        public string link { get; set; }
        public bool completed { get; set; }

    }
    public class Tutorial
    {

        public static SetupStep[] GetSetupSteps()
        {
            // Each completed flag is evaluated per call, so the checklist reflects state at that
            // moment.
            return new[]
            {
                new SetupStep(){step="Import data", link="products", completed=TableHelper.Products!=null },
                new SetupStep(){step="Connect database", link="Database/SQL", completed=TableHelper.Links!=null},
                new SetupStep(){step="Connect Base station and link ESL", link="EBS", completed= EslNetworkController.BaseStations.Count>0 && LinkTableHelper.IndexedLinksByMac.Count>0},
                new SetupStep(){step="Setup template", link="Template", completed=!PathHelper.IsDirectoryEmpty(Properties.Settings.Default.NormalizedTemplateFolder)},
                new SetupStep(){step="Make account", link="Account/Register", completed=TableHelper.Users!=null && TableHelper.Users.Rows.Count>0},
            };
        }
    }
}
