// The game's input actions: the class the Input System generates from the game's .inputactions asset, with the maps and
// actions the game reads. The asset is built from its JSON; each map's struct gives its actions by name.
using UnityEngine.InputSystem;

/// <summary>
/// Each instance parses its own asset, so two InputActions objects hold separate actions with
/// separate enabled states; enabling the maps of one does not enable those of another.
/// </summary>
public class InputActions
{
    /// <summary>
    /// The one asset that owns all five maps; every wrapper struct handed out below points into it,
    /// and Disable acts on all of it.
    /// </summary>
    private readonly InputActionAsset _asset;

    public InputActions()
    {
        // Map and action names here must match the strings in the lookups below, which pass
        // throwIfNotFound true and so throw on any mismatch. Every map has an empty bindings list,
        // so no action is bound to a control here. Button actions fire on press, Value actions
        // (Move, Zoom) track the value of their control, PassThrough (ScrollWheel) reports every
        // change of it.
        _asset = InputActionAsset.FromJson(@"{
    ""name"": ""InputActions"",
    ""maps"": [
        {
            ""name"": ""MainView"",
            ""actions"": [
                { ""name"": ""PauseMenu"", ""type"": ""Button"" },
                { ""name"": ""Cancel"", ""type"": ""Button"" },
                { ""name"": ""Submit"", ""type"": ""Button"" },
                { ""name"": ""Click"", ""type"": ""Button"" },
                { ""name"": ""Move"", ""type"": ""Value"" },
                { ""name"": ""Zoom"", ""type"": ""Value"" },
                { ""name"": ""ScrollWheel"", ""type"": ""PassThrough"" },
                { ""name"": ""Ledger"", ""type"": ""Button"" },
                { ""name"": ""LedgerRevenue"", ""type"": ""Button"" },
                { ""name"": ""LedgerWorkers"", ""type"": ""Button"" },
                { ""name"": ""LedgerIngredients"", ""type"": ""Button"" },
                { ""name"": ""LedgerSegments"", ""type"": ""Button"" },
                { ""name"": ""LedgerProducts"", ""type"": ""Button"" },
                { ""name"": ""LedgerGoals"", ""type"": ""Button"" },
                { ""name"": ""LedgerFactions"", ""type"": ""Button"" },
                { ""name"": ""LedgerProduction"", ""type"": ""Button"" },
                { ""name"": ""InfoModeToggle"", ""type"": ""Button"" },
                { ""name"": ""PauseToggle"", ""type"": ""Button"" },
                { ""name"": ""NormalSpeed"", ""type"": ""Button"" },
                { ""name"": ""FastForward"", ""type"": ""Button"" },
                { ""name"": ""TutorialMove"", ""type"": ""Button"" }
            ],
            ""bindings"": []
        },
        {
            ""name"": ""Construction"",
            ""actions"": [
                { ""name"": ""Cancel"", ""type"": ""Button"" },
                { ""name"": ""Submit"", ""type"": ""Button"" },
                { ""name"": ""Select"", ""type"": ""Button"" },
                { ""name"": ""Drag"", ""type"": ""Button"" },
                { ""name"": ""Move"", ""type"": ""Value"" },
                { ""name"": ""Zoom"", ""type"": ""Value"" },
                { ""name"": ""ScrollWheel"", ""type"": ""PassThrough"" },
                { ""name"": ""Ledger"", ""type"": ""Button"" },
                { ""name"": ""Rotate"", ""type"": ""Button"" },
                { ""name"": ""NextVariant"", ""type"": ""Button"" },
                { ""name"": ""PreviousVariant"", ""type"": ""Button"" }
            ],
            ""bindings"": []
        },
        {
            ""name"": ""Alchemy"",
            ""actions"": [
                { ""name"": ""Exit"", ""type"": ""Button"" }
            ],
            ""bindings"": []
        },
        {
            ""name"": ""BottleProduction"",
            ""actions"": [
                { ""name"": ""Exit"", ""type"": ""Button"" }
            ],
            ""bindings"": []
        },
        {
            ""name"": ""Research"",
            ""actions"": [
                { ""name"": ""Exit"", ""type"": ""Button"" },
                { ""name"": ""Move"", ""type"": ""Value"" }
            ],
            ""bindings"": []
        }
    ]
}");
    }

    /// <summary>
    /// Disables every map and action of the asset at once; a single map can be disabled through its
    /// wrapper's conversion to InputActionMap.
    /// </summary>
    public void Disable() => _asset.Disable();

    /// <summary>
    /// Each access looks the map up by name and returns a new wrapper; the wrappers are plain
    /// views, so keeping one or fetching it again reaches the same map.
    /// </summary>
    public MainViewActions MainView => new MainViewActions(_asset.FindActionMap("MainView", true));
    public ConstructionActions Construction => new ConstructionActions(_asset.FindActionMap("Construction", true));
    public AlchemyActions Alchemy => new AlchemyActions(_asset.FindActionMap("Alchemy", true));
    public BottleProductionActions BottleProduction => new BottleProductionActions(_asset.FindActionMap("BottleProduction", true));
    public ResearchActions Research => new ResearchActions(_asset.FindActionMap("Research", true));

    /// <summary>
    /// Wraps the MainView map; each property finds its action by name on every access and returns
    /// the action object the map holds.
    /// </summary>
    public struct MainViewActions
    {
        private readonly InputActionMap _map;

        public MainViewActions(InputActionMap map) => _map = map;

        public InputAction PauseMenu => _map.FindAction("PauseMenu", true);
        public InputAction Cancel => _map.FindAction("Cancel", true);
        public InputAction Submit => _map.FindAction("Submit", true);
        public InputAction Click => _map.FindAction("Click", true);
        /// <summary>
        /// No expected control type is given for Value actions, so what ReadValue yields follows
        /// the control bound to them.
        /// </summary>
        public InputAction Move => _map.FindAction("Move", true);
        public InputAction Zoom => _map.FindAction("Zoom", true);
        /// <summary>
        /// PassThrough: each change of the bound control is reported, with no choosing among
        /// controls.
        /// </summary>
        public InputAction ScrollWheel => _map.FindAction("ScrollWheel", true);
        public InputAction Ledger => _map.FindAction("Ledger", true);
        public InputAction LedgerRevenue => _map.FindAction("LedgerRevenue", true);
        public InputAction LedgerWorkers => _map.FindAction("LedgerWorkers", true);
        public InputAction LedgerIngredients => _map.FindAction("LedgerIngredients", true);
        public InputAction LedgerSegments => _map.FindAction("LedgerSegments", true);
        public InputAction LedgerProducts => _map.FindAction("LedgerProducts", true);
        public InputAction LedgerGoals => _map.FindAction("LedgerGoals", true);
        public InputAction LedgerFactions => _map.FindAction("LedgerFactions", true);
        public InputAction LedgerProduction => _map.FindAction("LedgerProduction", true);
        public InputAction InfoModeToggle => _map.FindAction("InfoModeToggle", true);
        public InputAction PauseToggle => _map.FindAction("PauseToggle", true);
        public InputAction NormalSpeed => _map.FindAction("NormalSpeed", true);
        public InputAction FastForward => _map.FindAction("FastForward", true);
        public InputAction TutorialMove => _map.FindAction("TutorialMove", true);

        /// <summary>
        /// Mirrors the map's own state, true only while the map is enabled.
        /// </summary>
        public bool enabled => _map.enabled;

        /// <summary>
        /// Lets the wrapper stand where an InputActionMap is wanted, for example to call Enable or
        /// Disable on this map alone.
        /// </summary>
        public static implicit operator InputActionMap(MainViewActions set) => set._map;
    }

    /// <summary>
    /// Wraps the Construction map; its Cancel, Submit, Move, Zoom, ScrollWheel and Ledger are
    /// separate actions from the MainView ones of the same name, and if bound to the same controls,
    /// both sets respond while both maps are enabled.
    /// </summary>
    public struct ConstructionActions
    {
        private readonly InputActionMap _map;

        public ConstructionActions(InputActionMap map) => _map = map;

        public InputAction Cancel => _map.FindAction("Cancel", true);
        public InputAction Submit => _map.FindAction("Submit", true);
        public InputAction Select => _map.FindAction("Select", true);
        public InputAction Drag => _map.FindAction("Drag", true);
        public InputAction Move => _map.FindAction("Move", true);
        public InputAction Zoom => _map.FindAction("Zoom", true);
        public InputAction ScrollWheel => _map.FindAction("ScrollWheel", true);
        public InputAction Ledger => _map.FindAction("Ledger", true);
        public InputAction Rotate => _map.FindAction("Rotate", true);
        public InputAction NextVariant => _map.FindAction("NextVariant", true);
        public InputAction PreviousVariant => _map.FindAction("PreviousVariant", true);

        public bool enabled => _map.enabled;

        public static implicit operator InputActionMap(ConstructionActions set) => set._map;
    }

    /// <summary>
    /// Alchemy and BottleProduction each hold only an Exit action; unlike MainView and Construction
    /// their wrappers have no enabled property, so read it from the map through the conversion.
    /// </summary>
    public struct AlchemyActions
    {
        private readonly InputActionMap _map;

        public AlchemyActions(InputActionMap map) => _map = map;

        public InputAction Exit => _map.FindAction("Exit", true);

        public static implicit operator InputActionMap(AlchemyActions set) => set._map;
    }

    public struct BottleProductionActions
    {
        private readonly InputActionMap _map;

        public BottleProductionActions(InputActionMap map) => _map = map;

        public InputAction Exit => _map.FindAction("Exit", true);

        public static implicit operator InputActionMap(BottleProductionActions set) => set._map;
    }

    /// <summary>
    /// Research adds a Move Value action to its Exit; it is a separate action from the Move actions
    /// of MainView and Construction.
    /// </summary>
    public struct ResearchActions
    {
        private readonly InputActionMap _map;

        public ResearchActions(InputActionMap map) => _map = map;

        public InputAction Exit => _map.FindAction("Exit", true);
        public InputAction Move => _map.FindAction("Move", true);

        public static implicit operator InputActionMap(ResearchActions set) => set._map;
    }
}
