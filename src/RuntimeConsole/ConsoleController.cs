/*
 * Runs the developer console as a single persistent instance. It registers the commands at
 * startup, opens and closes the window from input and pauses the game while open. Submitted lines
 * are split into a name and arguments, looked up ignoring case and run through the command's
 * callback. The echoed input and the reply both go through Console.Log, whose OnConsoleLog event
 * feeds the window. Each submission also enters a newest-first history that the up and down keys
 * recall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnevel.Input;
using Elnevel.Levels;
using Elnevel.Players;
using Elnevel.UI;
using Elnevel.RuntimeConsole;
using Elnevel.RuntimeConsole.Commands;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elnevel.RuntimeConsole {
    public class ConsoleController : MonoBehaviour {
        /// <summary>
        /// History holds at most this many entries; the oldest is dropped when a new one would
        /// exceed it.
        /// </summary>
        const int inputHistoryMaxCapacity = 20;
        const string logLineInputPrefix = "> ";

        public ConsoleWindow window;
        private StringComparison comparison = StringComparison.OrdinalIgnoreCase;
        /// <summary>
        /// The first controller to run Awake claims this; any later one destroys its own game
        /// object.
        /// </summary>
        private static ConsoleController instance = null;

        private bool isOpen = false;
        private bool isNavigating = false;
        private int currentInputIndex = 0;
        private PlayerControlModes lastControlMode;

        private List<string> inputHistory;
        /// <summary>
        /// Built with an ordinal ignore-case comparer, so "clear" and "CLEAR" find the same
        /// command.
        /// </summary>
        private Dictionary<string, ConsoleCommand> commands;

        private SettingsManager settingsManager;
        private GameStateManager stateManager;
        private UIManager UIManager;
        private PlayerEntity player;

        public bool IsOpen => isOpen;

        public IEnumerable<ConsoleCommand> CommandsInOrder => commands.OrderBy(kv => kv.Key).Select(kv => kv.Value);
        /// <summary>
        /// Reads the singleton's field, so a controller must have run Awake first.
        /// </summary>
        public static StringComparison Comparison => instance.comparison;
        public static ConsoleController Instance => instance;
        private GameSetup GameSetup => GameManager.GameSetup;

        /// <summary>
        /// Paired with the unsubscribe in OnDisable so log lines stop reaching the window once this
        /// object is disabled or destroyed.
        /// </summary>
        private void OnEnable()
        {
            Console.OnConsoleLog += window.AddNewOutputLine;
        }

        private void OnDisable() {
            Console.OnConsoleLog -= window.AddNewOutputLine;
        }

        /// <summary>
        /// Managers are cached from GameManager here, so they must exist before this object wakes;
        /// DontDestroyOnLoad keeps the console and its history across scene loads.
        /// </summary>
        private void Awake() {
            if (instance != null && instance != this) {
                Destroy(this.gameObject);
            } else {
                instance = this;
                DontDestroyOnLoad(this.gameObject);
            }
            inputHistory = new List<string>();
            commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
            UIManager = GameManager.UIManager;
            stateManager = GameManager.StateManager;
            settingsManager = GameManager.SettingsManager;
            player = GameManager.Player;
        }

        /// <summary>
        /// Commands become available only after Start, and a later registration under an existing
        /// name replaces the earlier one. The window is hidden last so the console starts closed.
        /// </summary>
        private void Start()
        {
            RegisterCommand(ClearCommand.GetCommand());
            RegisterCommand(ListCommand.GetCommand());
            RegisterCommand(GiveCommand.GetCommand());
            RegisterCommand(GetValueCommand.GetCommand());
            RegisterCommand(SetValueCommand.GetCommand());
            RegisterCommand(PlaceCommand.GetCommand());
            RegisterCommand(SpawnCommand.GetCommand());
            RegisterCommand(LifeCommand.GetCommand());
            RegisterCommand(KillCommand.GetCommand());
            RegisterCommand(GibCommand.GetCommand());
            RegisterCommand(GodCommand.GetCommand());
            RegisterCommand(CheatsCommand.GetCommand());
            RegisterCommand(InfiniteCommand.GetCommand());
            RegisterCommand(NoTargetCommand.GetCommand());
            RegisterCommand(GhostCommand.GetCommand());
            RegisterCommand(ThiefCommand.GetCommand());
            RegisterCommand(FogCommand.GetCommand());
            RegisterCommand(BeastformCommand.GetCommand());
            RegisterCommand(TooltipsCommand.GetCommand());
            RegisterCommand(HUDCommand.GetCommand());
            RegisterCommand(CrosshairCommand.GetCommand());
            RegisterCommand(LevelCommand.GetCommand());
            RegisterCommand(LoadGameCommand.GetCommand());
            RegisterCommand(SaveGameCommand.GetCommand());
            RegisterCommand(NoclipCommand.GetCommand());
            RegisterCommand(FullbrightCommand.GetCommand());
            RegisterCommand(TimescaleCommand.GetCommand());
            RegisterCommand(FramerateCommand.GetCommand());
            RegisterCommand(TextureFilteringCommand.GetCommand());
            RegisterCommand(AntialiasingCommand.GetCommand());
            RegisterCommand(BloomCommand.GetCommand());
            RegisterCommand(LightFlaresCommand.GetCommand());
            RegisterCommand(ShaderWarmupCommand.GetCommand());
            RegisterCommand(FOVCommand.GetCommand());
            RegisterCommand(GamepadCommand.GetCommand());
            RegisterCommand(DifficultyCommand.GetCommand());
            RegisterCommand(VersionCommand.GetCommand());
            RegisterCommand(RestartCommand.GetCommand());
            RegisterCommand(QuitCommand.GetCommand());
            RegisterCommand(HelpCommand.GetCommand());
            RegisterCommand(ResearchCommand.GetCommand());
            RegisterCommand(DetectLifeCommand.GetCommand());

            Console.Log(VersionCommand.Execute());
            window.gameObject.SetActive(false);
        }

        private void Update()
        {
            // The toggle key works only with the dev console setting, developer mode or a
            // development build, but the keys below act whenever the console is already open.
            if (settingsManager.DevConsole || stateManager.DeveloperMode || GameSetup.IsDevelopmentBuild)
            {
                if (InputManager.WasPressed(InputActions.Console))
                {
                    ToggleConsole();
                }
            }
       
            if (isOpen)
            {
                if (InputManager.WasPressed(InputActions.Escape))
                {
                    CloseConsole();
                } else if (InputManager.WasPressed(InputActions.ConsoleUp))
                {
                    NavigateHistory(true);
                } else if (InputManager.WasPressed(InputActions.ConsoleDown))
                {
                    NavigateHistory(false);
                } else if (InputManager.WasPressed(InputActions.ConsoleSubmit))
                {
                    Submit();
                }
            }
        }

        public void OpenConsole() {
            if (!isOpen) { 
                isOpen = true;
                window.gameObject.SetActive(true);
                // Activating the input field lets the player type at once; the game stays paused
                // for as long as the console is open.
                window.inputField.ActivateInputField();
                GameManager.SetPause(true);
            }
        }

        public void CloseConsole() {
            if (isOpen) {
                isOpen = false;
                window.ClearInput();
                window.gameObject.SetActive(false);
                // The game is left paused when a game is in progress and a UI window is still
                // open, so closing the console does not unpause a menu.
                if (!stateManager.GameInProgress || !UIManager.IsWindowOpen)
                {
                    GameManager.SetPause(false);
                }
            }
        }

        public void ToggleConsole()
        {
            if (isOpen) {
                CloseConsole();
            }
            else {
                OpenConsole();
            }
        }

        private void Submit() {
            // Ignores the submit while the EventSystem is already in the middle of a selection
            // change.
            if (EventSystem.current.alreadySelecting) {
                return;
            }
            string inputText = window.inputField.text;
            // Empty input still reaches ExecuteCommand: the empty name fails lookup and the
            // not-found message is logged.
            if (inputText.Length > 0) { 
                window.scrollbar.value = 0f;
                window.ClearInput();
            }

            window.inputField.ActivateInputField();
            ExecuteCommand(inputText);
        }

        /// <summary>
        /// Adds or replaces by name; because the dictionary ignores case, registering "Clear" after
        /// "CLEAR" replaces it.
        /// </summary>
        public void RegisterCommand(ConsoleCommand command) {
            if (commands.ContainsKey(command.name)) {
                commands[command.name] = command;
            } else { 
                commands.Add(command.name, command);
            }
        }

        public bool TryGetCommand(string commandName, out ConsoleCommand result)
        {
            try
            {
                result = GetCommand(commandName);
                return true;
            }
            catch (CommandNotFoundException)
            {
                result = default;
                return false;
            }
        }

        public ConsoleCommand GetCommand(string commandName)
        {
            if (commands.ContainsKey(commandName))
            {
                return commands[commandName];
            }

            // Uppercased only for the message: "foo" yields "Command 'FOO' not found."
            commandName = commandName.ToUpper();
            throw new CommandNotFoundException($"Command '{commandName}' not found.", commandName);
        }

        private void ExecuteCommand(string input)
        {
            // Splits on single spaces, so consecutive spaces produce empty arguments: "list
            // levels" gives args ["", "levels"].
            var elements = input.Split(' ');
            string commandName = elements[0];
            string[] args = elements.Skip(1).ToArray();
            string callbackResult = "";

            Console.Log($"{logLineInputPrefix}{input}");
            // Only a not-found error is caught here; any other exception from a callback leaves
            // before the reply is logged or history is updated.
            try {
                callbackResult = GetCommand(commandName).callback(args);
            } catch (CommandNotFoundException cne) {
                callbackResult = cne.Message;
            }

            Console.Log(callbackResult);
            AddNewHistoryEntry(input);
        }

        private void AddNewHistoryEntry(string input) { 
            isNavigating = false;

            // Repeating the newest entry, compared ignoring case, adds nothing but still ends
            // navigation.
            if (inputHistory.Count > 0 && input.Equals(inputHistory[0], comparison)) {
                return;
            }

            // When the history is full, the oldest entry in the last slot is removed before
            // inserting at the front.
            if (inputHistory.Count >= inputHistoryMaxCapacity) { 
                inputHistory.RemoveAt(inputHistoryMaxCapacity - 1);
            }

            inputHistory.Insert(0, input);

            // The index moves one place older to follow the entry it pointed at, and is kept only
            // if that entry is the one just submitted; otherwise it resets to the newest. Example:
            // history [a, b], b recalled at index 1 and resubmitted, gives [b, a, b] with the
            // index at 2.
            if (currentInputIndex >= inputHistoryMaxCapacity-1) { 
                currentInputIndex = 0;
            } else {
                currentInputIndex = Mathf.Clamp(++currentInputIndex, 0, inputHistory.Count-1);
            }


            if (!input.Equals(inputHistory[currentInputIndex], comparison)) {
                currentInputIndex = 0;
            }
        }

        private string NavigateHistory(bool navigateUp) {

            string result = "";

            // The first press only starts navigation without moving: up needs a non-empty history
            // and down needs an index above 0. Later presses move up to older entries and down to
            // newer ones, stopping at either end.
            if (!isNavigating) {
                isNavigating = (navigateUp && inputHistory.Count > 0) || (!navigateUp && currentInputIndex > 0);
            } else {
                if (navigateUp) {
                    currentInputIndex++;
                } else {
                    currentInputIndex--;
                }
            }

            currentInputIndex = Mathf.Clamp(currentInputIndex, 0, inputHistory.Count-1);

            if (isNavigating) {
                result = inputHistory[currentInputIndex];
            }

            window.SetInputText(result);
            return result;
        }

        public void ClearInputHistory() {
            inputHistory.Clear();
            currentInputIndex = 0;
            isNavigating = false;
        }

        public void ClearOutputHistory() {
            window.ClearOutput();
        }
    }
}
