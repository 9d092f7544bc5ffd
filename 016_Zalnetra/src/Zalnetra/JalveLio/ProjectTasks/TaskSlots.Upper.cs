/*
 * Defines sixty-one Revit external commands, TaskSlot102 through TaskSlot162, that differ only in
 * the integer each passes to ProjectTasksRuntime.DispatchScript. When Revit runs one of them, it
 * calls Execute. Execute forwards the command data, the message string by reference and the
 * element set unchanged, together with the number in the class name. It then returns the
 * dispatcher's Result as its own. These classes hold no state and need no call order among
 * themselves, because the mapping from number to behavior lives in the shared runtime. All are
 * marked for manual transactions, so Revit opens none on their behalf.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.ProjectTasks
{
    /// <summary>
    /// Slot 102 is the lowest number in this file. Manual mode means any model edit that
    /// DispatchScript(102, ...) makes must sit inside a transaction that the called code starts
    /// itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot102 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The literal 102 matches the class name, and it is the only thing that separates this
            // command from its siblings. Editing it sends the command to another slot's handling.
            return ProjectTasksRuntime.DispatchScript(102, data, ref message, elements);
        }
    }

    /// <summary>
    /// Revit finds external commands by full class name, so renaming TaskSlot103 or moving its
    /// namespace breaks whatever names it.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot103 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 103 and returns the dispatcher's Result without checking or changing it.
            return ProjectTasksRuntime.DispatchScript(103, data, ref message, elements);
        }
    }

    /// <summary>
    /// Sealed, like the rest of this file, so slot 104 cannot be given different behavior by
    /// subclassing.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot104 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Because message is passed by ref, text written by the dispatcher reaches Revit.
            // Revit shows that text if Result.Failed comes back.
            return ProjectTasksRuntime.DispatchScript(104, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot105 adds no logic of its own and carries only the number 105 to the runtime.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot105 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // There is no try/catch here, so an exception from DispatchScript(105, ...) leaves
            // Execute and goes straight to Revit.
            return ProjectTasksRuntime.DispatchScript(105, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 106 keeps the same manual transaction mode as its neighbours.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot106 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The elements set is handed over as is. On a Failed result, Revit highlights whatever
            // the dispatcher adds to it.
            return ProjectTasksRuntime.DispatchScript(106, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot107 is bound to number 107.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot107 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Example: running this command calls DispatchScript with 107, and the Result that
            // comes back is what Revit sees.
            return ProjectTasksRuntime.DispatchScript(107, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 108 is a plain forwarding command with no fields.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot108 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 108 with the unchanged command data.
            return ProjectTasksRuntime.DispatchScript(108, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot109 maps to 109.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot109 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The ref message may be set by the dispatcher for slot 109.
            return ProjectTasksRuntime.DispatchScript(109, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 110 is a manual-transaction command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot110 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 110 and returns the runtime's Result.
            return ProjectTasksRuntime.DispatchScript(110, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot111 is sealed and stateless.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot111 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 111. Exceptions are not caught here.
            return ProjectTasksRuntime.DispatchScript(111, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 112 depends entirely on the shared runtime.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot112 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The 112 literal must stay equal to the suffix in the class name.
            return ProjectTasksRuntime.DispatchScript(112, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot113 is bound to number 113.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot113 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards data, message and elements together with 113.
            return ProjectTasksRuntime.DispatchScript(113, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 114 uses manual mode, so Revit starts no transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot114 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Returns whatever DispatchScript(114, ...) yields.
            return ProjectTasksRuntime.DispatchScript(114, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot115 maps to 115.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot115 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The elements set for slot 115 passes through untouched.
            return ProjectTasksRuntime.DispatchScript(115, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 116 is a forwarding command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot116 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 116 to the dispatcher.
            return ProjectTasksRuntime.DispatchScript(116, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot117 carries only its number.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot117 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 117. A Failed result makes Revit show message.
            return ProjectTasksRuntime.DispatchScript(117, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 118 is sealed and stateless.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot118 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 118 and returns the runtime's Result unchanged.
            return ProjectTasksRuntime.DispatchScript(118, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot119 is bound to 119.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot119 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Calls the dispatcher with 119.
            return ProjectTasksRuntime.DispatchScript(119, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 120 uses manual transaction mode.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot120 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Example: this command sends 120, not its index within this file.
            return ProjectTasksRuntime.DispatchScript(120, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot121 maps to 121.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot121 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 121.
            return ProjectTasksRuntime.DispatchScript(121, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 122 adds no logic of its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot122 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 122 and lets any exception reach Revit.
            return ProjectTasksRuntime.DispatchScript(122, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot123 is bound to number 123.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot123 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 123 to the dispatcher.
            return ProjectTasksRuntime.DispatchScript(123, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 124 is sealed.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot124 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 124 and returns the dispatcher's Result.
            return ProjectTasksRuntime.DispatchScript(124, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot125 maps to 125.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot125 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Calls the dispatcher with 125.
            return ProjectTasksRuntime.DispatchScript(125, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 126 uses manual mode.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot126 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 126; message can come back set.
            return ProjectTasksRuntime.DispatchScript(126, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot127 is bound to 127.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot127 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 127.
            return ProjectTasksRuntime.DispatchScript(127, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 128 is stateless.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot128 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 128 to the runtime.
            return ProjectTasksRuntime.DispatchScript(128, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot129 maps to 129.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot129 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 129.
            return ProjectTasksRuntime.DispatchScript(129, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 130 is a plain forwarding command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot130 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Example: sends 130, and Revit gets the Result that comes back.
            return ProjectTasksRuntime.DispatchScript(130, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot131 is bound to 131.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot131 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 131.
            return ProjectTasksRuntime.DispatchScript(131, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 132 is sealed and carries no fields.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot132 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 132.
            return ProjectTasksRuntime.DispatchScript(132, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot133 maps to 133.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot133 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 133 to the dispatcher.
            return ProjectTasksRuntime.DispatchScript(133, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 134 uses manual transaction mode.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot134 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 134.
            return ProjectTasksRuntime.DispatchScript(134, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot135 is bound to 135.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot135 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 135 and returns the Result unchanged.
            return ProjectTasksRuntime.DispatchScript(135, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 136 is stateless.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot136 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 136.
            return ProjectTasksRuntime.DispatchScript(136, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot137 maps to 137.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot137 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 137.
            return ProjectTasksRuntime.DispatchScript(137, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 138 is sealed.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot138 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 138.
            return ProjectTasksRuntime.DispatchScript(138, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot139 is bound to 139.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot139 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 139 to the runtime.
            return ProjectTasksRuntime.DispatchScript(139, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 140 uses manual mode.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot140 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 140.
            return ProjectTasksRuntime.DispatchScript(140, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot141 maps to 141.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot141 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 141.
            return ProjectTasksRuntime.DispatchScript(141, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 142 is a forwarding command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot142 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 142.
            return ProjectTasksRuntime.DispatchScript(142, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot143 is bound to 143.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot143 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 143 to the dispatcher.
            return ProjectTasksRuntime.DispatchScript(143, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 144 is stateless.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot144 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 144.
            return ProjectTasksRuntime.DispatchScript(144, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot145 maps to 145.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot145 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 145.
            return ProjectTasksRuntime.DispatchScript(145, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 146 is sealed.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot146 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 146.
            return ProjectTasksRuntime.DispatchScript(146, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot147 is bound to 147.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot147 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 147 to the runtime.
            return ProjectTasksRuntime.DispatchScript(147, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 148 uses manual transaction mode.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot148 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 148.
            return ProjectTasksRuntime.DispatchScript(148, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot149 maps to 149.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot149 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 149.
            return ProjectTasksRuntime.DispatchScript(149, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 150 is a forwarding command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot150 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 150.
            return ProjectTasksRuntime.DispatchScript(150, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot151 is bound to 151.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot151 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 151 to the dispatcher.
            return ProjectTasksRuntime.DispatchScript(151, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 152 is stateless.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot152 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 152.
            return ProjectTasksRuntime.DispatchScript(152, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot153 maps to 153.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot153 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 153.
            return ProjectTasksRuntime.DispatchScript(153, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 154 is sealed.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot154 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 154.
            return ProjectTasksRuntime.DispatchScript(154, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot155 is bound to 155.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot155 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 155 to the runtime.
            return ProjectTasksRuntime.DispatchScript(155, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 156 uses manual mode.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot156 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 156.
            return ProjectTasksRuntime.DispatchScript(156, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot157 maps to 157.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot157 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 157.
            return ProjectTasksRuntime.DispatchScript(157, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 158 is a forwarding command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot158 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 158.
            return ProjectTasksRuntime.DispatchScript(158, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot159 is bound to 159.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot159 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 159 to the dispatcher.
            return ProjectTasksRuntime.DispatchScript(159, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 160 is stateless.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot160 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Forwards with 160.
            return ProjectTasksRuntime.DispatchScript(160, data, ref message, elements);
        }
    }

    /// <summary>
    /// TaskSlot161 maps to 161.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot161 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passes 161.
            return ProjectTasksRuntime.DispatchScript(161, data, ref message, elements);
        }
    }

    /// <summary>
    /// Slot 162 is the highest number in this file; its manual mode is the same as all the others.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TaskSlot162 : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Example: sends 162 with the unchanged data, message and elements, and returns the
            // dispatcher's Result.
            return ProjectTasksRuntime.DispatchScript(162, data, ref message, elements);
        }
    }
}
