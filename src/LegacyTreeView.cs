/*
 * Shows a full-screen overlay where the player spends banked reserve on nodes of the Legacy tree.
 * Show creates the object, and Build lays out the canvas and three text fields and then fills
 * them. After that, Update turns key presses into branch or node moves, purchases and closing, and
 * each change calls Rebuild, which redraws the reserve and the whole list as rich text. The
 * selected branch's nodes are cached in _branchNodes, so every branch change must refresh that
 * cache before Rebuild reads it. A refused purchase tints the selected row red until the flash
 * time passes.
 */
using System.Collections.Generic;
using System.Text;
using Cinder.Flow;
using UnityEngine;
using UnityEngine.UI;

namespace Cinder
{
    /// <summary>
    /// The Legacy tree modal. Builds a screen-space overlay listing the branches and their nodes,
    /// the banked reserve, and left/right (A/D), up/down (W/S), buy (Space/Enter), and close (E) handling. Calling Show never reads input;
    /// Update ignores the frame on which the view was spawned.
    /// </summary>
    public sealed class LegacyTreeView : MonoBehaviour
    {
        const string Headline = "THE LEGACY TREE";
        const string HintLine = "A/D branch . W/S node . Space/Enter buy . E continue";
        const float RefusalFlashSeconds = 0.15f;
        const string WarmWhiteColor = "#FFEBC7";
        const string EmberColor = "#FF8C33";
        const string DimTabColor = "#B0ABA5";
        const string DimNodeColor = "#8A8480";
        const string MaxedColor = "#5A5652";
        const string RefusalColor = "#FF4433";
        static readonly Color BackdropColor = new(0.05f, 0.05f, 0.055f, 0.92f);

        System.Action _onDone;
        Text _reserveText, _contentText, _hintText;
        /// <summary>
        /// Holds the nodes of the current branch in tree order; its capacity is the total node
        /// count, the most any branch can hold.
        /// </summary>
        readonly List<LegacyTree.Node> _branchNodes = new(LegacyTree.Nodes.Length);
        /// <summary>
        /// _nodeIndex indexes _branchNodes, not LegacyTree.Nodes.
        /// </summary>
        int _branchIndex, _nodeIndex;
        /// <summary>
        /// _flashing stays true until Update sees Time.time reach _flashUntil and redraws.
        /// </summary>
        bool _flashing;
        float _flashUntil;
        int _spawnFrame;

        /// <summary>Creates the modal hierarchy on a new root object and builds it immediately.</summary>
        public static LegacyTreeView Show(System.Action onDone)
        {
            // The view lives on its own root object, and Close destroys that whole object.
            var containerObject = new GameObject("LegacyTreeView");
            var view = containerObject.AddComponent<LegacyTreeView>();
            view._onDone = onDone;
            view._spawnFrame = Time.frameCount;
            view.Build();
            return view;
        }

        void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout sizes below are in 1920x1080 reference units, scaled by an even blend of the
            // width and height ratios.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();
            BuildBackdrop();
            BuildReserveText();
            BuildContentText();
            BuildHintText();
            // The node cache must be filled before Rebuild, which reads _branchNodes for the rows.
            RefreshBranchNodes();
            Rebuild();
        }

        void BuildBackdrop()
        {
            // Stretched to all four edges with zero offsets, the backdrop covers the whole canvas.
            var backdrop = new GameObject("Backdrop", typeof(RectTransform));
            backdrop.transform.SetParent(transform, false);
            var bgImage = backdrop.AddComponent<Image>();
            bgImage.color = BackdropColor;
            var rect = (RectTransform)backdrop.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        void BuildReserveText()
        {
            var textObject = new GameObject("ReserveText", typeof(RectTransform));
            textObject.transform.SetParent(transform, false);
            _reserveText = textObject.AddComponent<Text>();
            _reserveText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _reserveText.fontSize = 26;
            _reserveText.alignment = TextAnchor.UpperRight;
            _reserveText.color = Color.white;
            _reserveText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _reserveText.verticalOverflow = VerticalWrapMode.Overflow;
            _reserveText.supportRichText = true;
            var rect = (RectTransform)textObject.transform;
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            // Pinned by its top-right corner, 60 units in from the top and right edges.
            rect.anchoredPosition = new Vector2(-60f, -60f);
            rect.sizeDelta = new Vector2(560f, 60f);
        }

        void BuildContentText()
        {
            var textObject = new GameObject("ContentText", typeof(RectTransform));
            textObject.transform.SetParent(transform, false);
            _contentText = textObject.AddComponent<Text>();
            _contentText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _contentText.fontSize = 24;
            _contentText.alignment = TextAnchor.UpperLeft;
            _contentText.color = Color.white;
            _contentText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _contentText.verticalOverflow = VerticalWrapMode.Overflow;
            _contentText.supportRichText = true;
            var rect = (RectTransform)textObject.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(1200f, 700f);
        }

        void BuildHintText()
        {
            var textObject = new GameObject("HintText", typeof(RectTransform));
            textObject.transform.SetParent(transform, false);
            _hintText = textObject.AddComponent<Text>();
            _hintText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _hintText.fontSize = 22;
            _hintText.alignment = TextAnchor.MiddleCenter;
            _hintText.color = new Color(1f, 1f, 1f, 0.7f);
            _hintText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _hintText.verticalOverflow = VerticalWrapMode.Overflow;
            _hintText.text = HintLine;
            var rect = (RectTransform)textObject.transform;
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            // Sits 80 units above the bottom edge, centered horizontally.
            rect.anchoredPosition = new Vector2(0f, 80f);
            rect.sizeDelta = new Vector2(1200f, 60f);
        }

        void Update()
        {
            // While run input is blocked, nothing here reacts, including the pending flash expiry.
            if (GameFlow.RunInputBlocked) return;
            if (Time.frameCount == _spawnFrame) return; // Show-frame suppression; a held bank key cannot immediately choose/buy.

            // Each axis uses else-if, so pressing both keys of a pair in one frame moves only one
            // way, with left or up winning.
            if (Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.LeftArrow)) CycleBranch(-1);
            else if (Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow)) CycleBranch(1);

            if (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow)) CycleNode(-1);
            else if (Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow)) CycleNode(1);

            // Buy is checked after the moves, so a move and a buy in the same frame buy the newly
            // selected node.
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) TryBuySelected();

            if (Input.GetKeyDown(KeyCode.E))
            {
                // Returns at once after Close so the flash check below does not redraw a view that
                // is being destroyed.
                Close();
                return;
            }

            if (_flashing && Time.time >= _flashUntil)
            {
                _flashing = false;
                Rebuild();
            }
        }

        void CycleBranch(int direction)
        {
            int count = LegacyTree.Branches.Length;
            // Adding count before the modulo keeps the index non-negative: with three branches,
            // stepping left from 0 gives (0 - 1 + 3) % 3 = 2.
            _branchIndex = (_branchIndex + direction + count) % count;
            // A new branch always starts at its first node.
            _nodeIndex = 0;
            RefreshBranchNodes();
            Rebuild();
        }

        void CycleNode(int direction)
        {
            // An empty branch has nothing to select, and the modulo below would divide by zero.
            if (_branchNodes.Count == 0) return;
            _nodeIndex = (_nodeIndex + direction + _branchNodes.Count) % _branchNodes.Count;
            Rebuild();
        }

        void RefreshBranchNodes()
        {
            _branchNodes.Clear();
            string branch = LegacyTree.Branches[_branchIndex];
            for (int i = 0; i < LegacyTree.Nodes.Length; i++)
            {
                if (LegacyTree.Nodes[i].Branch == branch) _branchNodes.Add(LegacyTree.Nodes[i]);
            }

            // Pulls an out-of-range index back to the last node, or to 0 when the branch has no
            // nodes.
            if (_nodeIndex >= _branchNodes.Count) _nodeIndex = Mathf.Max(0, _branchNodes.Count - 1);
        }

        void TryBuySelected()
        {
            if (_branchNodes.Count == 0) return;
            // A successful buy ends any running flash; a refused one starts or restarts the red
            // tint for RefusalFlashSeconds.
            if (LegacyTree.Buy(_branchNodes[_nodeIndex].Id)) _flashing = false;
            else
            {
                _flashing = true;
                _flashUntil = Time.time + RefusalFlashSeconds;
            }

            Rebuild();
        }

        void Close()
        {
            // The callback is taken and cleared before it is invoked, so a second Close does not
            // invoke it again.
            var done = _onDone;
            _onDone = null;
            // Destroy takes effect at the end of the frame, so the callback still runs while this
            // view exists.
            Destroy(gameObject);
            done?.Invoke();
        }

        void Rebuild()
        {
            // The reserve is shown rounded down to a whole number.
            _reserveText.text = $"<color={WarmWhiteColor}>LEGACY RESERVE   {Mathf.FloorToInt(RunPersistence.Data.bankedWater)}</color>";
            _contentText.text = BuildContent();
        }

        string BuildContent()
        {
            var sb = new StringBuilder(512);
            sb.Append("<color=").Append(WarmWhiteColor).Append('>').Append(Headline).Append("</color>\n\n");
            for (int i = 0; i < LegacyTree.Branches.Length; i++)
            {
                bool active = i == _branchIndex;
                string color = active ? EmberColor : DimTabColor;
                // The active branch is upper-cased and bracketed, and the others are shown as
                // stored.
                string label = active ? "[ " + LegacyTree.Branches[i].ToUpperInvariant() + " ]" : LegacyTree.Branches[i];
                sb.Append("<color=").Append(color).Append('>').Append(label).Append("</color>");
                if (i < LegacyTree.Branches.Length - 1) sb.Append("    ");
            }
            sb.Append("\n\n");

            // Read once so all rows are judged against the same balance.
            float balance = RunPersistence.Data.bankedWater;
            for (int rowIndex = 0; rowIndex < _branchNodes.Count; rowIndex++)
            {
                var node = _branchNodes[rowIndex];
                int stacks = LegacyTree.Stacks(node.Id);
                bool maxed = stacks >= node.MaxStacks;
                bool selected = rowIndex == _nodeIndex;
                // A maxed node never counts as affordable, whatever the balance.
                bool affordable = !maxed && balance >= LegacyTree.CostOf(node.Id);

                string rowColor;
                // Row color priority is the refusal flash on the selected row, then selection,
                // then maxed, then affordable, and finally unaffordable.
                if (selected && _flashing) rowColor = RefusalColor;
                else if (selected) rowColor = EmberColor;
                else if (maxed) rowColor = MaxedColor;
                else if (affordable) rowColor = WarmWhiteColor;
                else rowColor = DimNodeColor;

                string prefix = selected ? "> " : "  ";
                string dots = BuildDots(stacks, node.MaxStacks);
                string rightText = maxed ? "MAXED" : $"cost {LegacyTree.CostOf(node.Id)}";
                // PadRight only adds spaces and never trims, so a name over 16 characters shifts
                // the rest of its row right.
                sb.Append("<color=").Append(rowColor).Append('>').Append(prefix).Append(dots).Append("  ")
                    .Append(node.DisplayName.PadRight(16)).Append(node.EffectLine.PadRight(42))
                    .Append(rightText).Append("</color>\n");
            }

            // An empty branch shows a placeholder instead of rows.
            if (_branchNodes.Count == 0) sb.Append("<color=").Append(DimNodeColor).Append(">(no nodes)</color>\n");
            return sb.ToString();
        }

        static string BuildDots(int stacks, int maxStacks)
        {
            var dots = new StringBuilder(maxStacks);
            // Appends one filled dot per owned stack, then hollow dots up to the maximum, so 2 of
            // 5 gives ●●○○○.
            for (int d = 0; d < maxStacks; d++) dots.Append(d < stacks ? '●' : '○');
            return dots.ToString();
        }
    }
}
