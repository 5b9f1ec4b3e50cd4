using System;
using System.Collections.Generic;
using Elnevel.UI;
using Elnevel.Utility;
using Elnevel.Saving;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Elnevel.Entity.Items
{
	/// <summary>
	/// Contains a grid of inventory cells, that can contain items.<br/>
	/// Each cell can have a corresponding <see cref="IItem"/>.<br/>
	/// No overlap of items in a grid is allowed.
	/// </summary>
	public class InventoryGrid : UIWindow, IPointerEnterHandler, IPointerExitHandler
	{
		[SerializeField] private string gridId;
		[SerializeField] private PlayerInventory inventory = null;
		[SerializeField] private InventoryController controller = null;
		[SerializeField] private InventoryPanel panel = null;
		[SerializeField] private InventoryCell cellPrefab = null;
		[SerializeField] private InventoryGridTypeFlags gridType = default;
		[SerializeField] private int priority = 0;
		[SerializeField] private int gridIndex = default;
		[SerializeField] [EnumMask] private ItemGroupSortFlags itemSortFlags;
		[SerializeField] private bool allowReplaceOnEquip = false;
		[SerializeField] private TextIcon quantityCounter = null;
		[SerializeField] private Vector3 labelOffset = default;
		[SerializeField] [EnumMask] private InventoryShowFlags showFlags = InventoryShowFlags.All;
		[SerializeField] [EnumMask] private InventoryIconFlags iconFlags = InventoryIconFlags.All;
		[SerializeField] private bool dynamicWindowAnchor = false;
		[SerializeField] private OrdinalDirection windowAnchor = default;
		[SerializeField] private Vector2Int size = Vector2Int.one;
		[SerializeField] [FormerlySerializedAs("cellSize")] private Vector2 referenceCellSize = Vector2.one; 	// ref
		[SerializeField] private Vector2 referenceWorldSize = Vector2.one;		// ref
		[SerializeField] private float cellOpacity = 1f;
		[SerializeField] private float modelScale = 1f;
		[SerializeField] private int maxItemCount = -1;
		[SerializeField] private int subGroupIndex = -1;
		[SerializeField] [EnumMask] private CardinalDirectionFlags allowedRotations = DirectionExtensions.fullCardinalAxis;
		[SerializeField] private NavigationSettings navigation = default;
		[SerializeField] private Image background = null;
		[Header ("Label")]
		[SerializeField] private TextBehaviour label = null;
		[SerializeField] private bool showLabelOnEmpty = true;
		
		// Defines where the grid items are placed along the grid z axis.
		private const float placeHeight = 0.02f;
		
		private bool generatedCells = false;
		private bool cursorWithinGrid = false;
		private float gridOpacity = 1f;
		
		private List<InventoryItem> items = null;
		private InventoryItem[,] itemGrid = null;
		private Pool<InventoryCell> cellPool = null;
		private InventoryCell[,] cellGrid = null;
		private InventoryCell[] cells = null;
		private Vector3[] corners = null;
		private InventoryShowFlags currentShowFlags = default;
		
		private Vector2Int overrideSize = Vector2Int.zero;
		
		public Vector2Int GridSize => size;
		public Vector2Int OverrideSize => overrideSize;
		public bool CursorWithinGrid => cursorWithinGrid;
		public int Width => size.x;
		public int Height => size.y;
		public int ItemCount => (HasInitialized) ? items.Count : 0;
		public int MaxItemCount => (maxItemCount == -1) ? Height * Width : maxItemCount;
		public int Priority => priority;
		public int GridIndex => gridIndex;
		public string GridId => gridId;
		public InventoryGridTypeFlags GridType => gridType;
		public InventoryShowFlags ShowFlags => showFlags;
		public InventoryIconFlags IconFlags => iconFlags;
		public bool AllowReplaceOnEquip => allowReplaceOnEquip;
		public bool DynamicWindowAnchor => dynamicWindowAnchor;
		public OrdinalDirection WindowAnchor => windowAnchor;
		public List<InventoryItem> Items { get { return items; } private set { items = value; } }
		public InventoryItem FirstItem => (HasInitialized && items.Count > 0) ? items[0] : (null);
		public InventoryItem LastItem => (HasInitialized && items.Count > 0) ? items[items.Count - 1] : (null);
		public InventoryPanel Panel => panel;
		public PlayerInventory Inventory => inventory;
		public Transform Transform => tr;
		
		public bool HasOverrideSize { get; private set; }
		
		private Vector2 CellSize {
			get {
				// Cell size comes from the fixed reference world size, so a larger grid gets
				// smaller cells in the same area. Example: a 4x2 grid in a 2x1 world size gives
				// 0.5x0.5 cells. A zero size component divides by zero.
				return new Vector2(referenceWorldSize.x / size.x, referenceWorldSize.y / size.y);
			}
		}
		
		public bool ShouldSave => HasOverrideSize;
		
		
		public SaveStateData SaveData ()
		{
			SaveStateData data = new (gridId);
			
			if (HasOverrideSize)
				data.WriteVector2Int ("overrideSize", overrideSize);
			
			return data;
		}
		
		public void LoadData (SaveStateData data)
		{
			// A zero vector means no saved override, so the current size is kept.
			Vector2Int savedSize = data.ReadVector2Int ("overrideSize");
			if (savedSize != Vector2Int.zero)
				SetOverrideSize (savedSize);
		}
				
		protected override void OnInitialize ()
		{
			base.OnInitialize ();
			
			tr = GetComponent<Transform> ();
			
			items = new List<InventoryItem> ();
			// The item grid is indexed [x, y] and sized from the serialized size at init time.
			itemGrid = new InventoryItem[size.x, size.y];
			
			// Cells are generated only once here. Resize makes them again afterwards.
			if (!generatedCells)
				GenerateCells ();
			
			if (quantityCounter)
				quantityCounter.SetValue (0);
		}
		
		public float GetItemScaleMod ()
		{
			Vector2 cellSize = CellSize;
			return Mathf.Min (cellSize.x / referenceCellSize.x, cellSize.y / referenceCellSize.y);
		}
		
		public void SetTargetCamera (Camera camera)
		{
			canvas.worldCamera = camera;
		}

		public bool IsGridType (InventoryGridTypeFlags gridFlags)
		{
			return (gridType & gridFlags) != 0;
		}
		
		public void Show (bool show, float duration)
		{
			TryInitialize ();
			
			canvas.gameObject.SetActive (show);
			
			StopCellsFade ();
			
			if (show && duration > 0f)
				FadeCellsIn (duration);

			if (items.Count > 0)
			{
				foreach (InventoryItem item in items)
				{
					if (show && duration > 0f)
						item.FadeInIcons (duration);
					
					// Just make sure it's not highlighted.
					if (!show && item.Model)
						item.Model.SetHighlight (false);
				}
			}
			
			if (label)
			{
				label.gameObject.SetActive (show);
				
				// Label typically is only shown on select fade in.
				if (show) {
					if (duration > 0f) {
						label.FadeIn (duration);
					}
					else {
						label.ResetColor ();
					}
				}
			}

			if (!show)
				ClearCellState ();
		}
		
		public bool HasShowFlags (InventoryShowFlags flags)
		{
			return (showFlags & flags) == flags;
		}
		
		public void SetShowFlags (InventoryShowFlags flags, bool instant)
		{
			TryInitialize ();
			
			if (items.Count > 0)
			{
				foreach (InventoryItem item in items)
				{
					item.SetShowFlags (flags);
					item.ApplyShowFlags (instant);
				}
			}
		}
		
		public void Resize (Vector2Int newSize)
		{
			Resize (newSize.x, newSize.y);
		}
		
		public void Resize (int width, int height)
		{
			TryInitialize ();
			
			size.x = width;
			size.y = height;
			// A new item grid means the old occupancy is gone. The items list remains and is
			// replayed below to fill it again.
			itemGrid = new InventoryItem[size.x, size.y];	// Size change would destroy the prior grid.

			foreach (InventoryItem item in items)
			{
				item.DestroyIcons ();	// Item cell states will be updated afterwards.
			}
			
			// Try Destroying Cells
			for (int i = transform.childCount - 1; i >= 0; i--)
			{
				GameObject item = transform.GetChild (i).gameObject;
				if (item.TryGetComponent (out InventoryCell cell)) {
					Destroy (item);
				}
			}

			// Generate Cells
			GenerateCells ();

			// Try to put items back
			for (int i = items.Count - 1; i >= 0; i--)
			{
				InventoryItem item = items[i];
				Vector2Int point = item.GridPosition;
				
				if (CanFitItem (item, point))
				{
					PlaceItem (item, point, placeHeight);
					continue;
				}
				
				if (Inventory != null)
				{
					EntityInventory entityInventory = Inventory;
					if (entityInventory != null)
					{
						// TryPlaceItem may destroy the item after stacking, and DropItem handles
						// anything not placed in full. The item is taken out of the list first,
						// and PlaceItem adds it back if it is placed.
						RemoveItem (item);
						ItemTransferResult result = TryPlaceItem (item, placeHeight);
						
						if (result != ItemTransferResult.Complete)
						{
							entityInventory.DropItem (item);
						}
						
						continue;
					}
				}
				
				throw new Exception ($"Couldn't fit item after resize, and the item can not be dropped! Item: {item.name}, Grid pos: {point}");
			}
		}

		public void SetOverrideSize (Vector2Int size)
		{
			overrideSize = size;
			HasOverrideSize = true;
		}

		public bool IsWithinGrid (Vector2Int point)
		{
			return (point.x >= 0 && point.x < size.x && point.y >= 0 && point.y < size.y);
		}
		
		/// <summary>
		/// Checks whether a position is within the grid and also empty. Uses non-existing items on the point too.
		/// </summary>
		public bool IsOpenPoint (Vector2Int point)
		{
			TryInitialize ();
			return IsWithinGrid (point) && (itemGrid[point.x, point.y] == null);
		}

		public InventoryCellState GetNextCellState (Vector2Int point)
		{
			TryInitialize ();
			if (IsWithinGrid (point))
			{
				InventoryItem item = itemGrid[point.x, point.y];
				if (item != null)
				{
					return item.IsEquipped ? InventoryCellState.Equipped : InventoryCellState.Occupied;
				}
			}
			
			return InventoryCellState.Empty;
		}
		
		public Vector2Int GetClampedPoint (Vector2Int point)
		{
			if (point.x < 0) point.x = 0;
			if (point.x >= size.x) point.x = size.x - 1;
			if (point.y < 0) point.y = 0;
			if (point.y >= size.y) point.y = size.y - 1;
			return point;
		}
		
		public Vector2Int GetClampedPoint (Vector2Int point, Vector2Int shape)
		{
			// An equip grid has a single slot, so every point clamps to the origin.
			if (gridType == InventoryGridTypeFlags.Equip)
				return Vector2Int.zero;
			
			int gridWidth = size.x;
			int gridHeight = size.y;
			// This is the exclusive far corner of the shape. Example: point (3,0) with shape (2,1)
			// on a width-4 grid gives x=5, so point x is moved back to 2.
			Vector2Int lowerBound = point + shape;
			
			// Adding the absolute value of a negative coordinate sets it to 0.
			if (point.x < 0)
				point.x += Mathf.Abs (point.x);
			
			if (point.y < 0)
				point.y += Mathf.Abs (point.y);
			
			if (lowerBound.x > gridWidth)
				point.x -= lowerBound.x - gridWidth;
			
			if (lowerBound.y > gridHeight)
				point.y -= lowerBound.y - gridHeight;
			
			return point;
		}
		
		public Vector2 GetPosition (Vector2Int coordinate)
		{
			TryInitialize ();
			Vector2 cellSize = CellSize;
			return rectTransform.TransformPoint (new Vector2(
				(coordinate.x + .5f) * cellSize.x - referenceWorldSize.x * .5f,
				(size.y - 1 - coordinate.y + .5f) * cellSize.y - referenceWorldSize.y * .5f));
		}
		
		public Vector2 GetCenterPosition ()
		{
			TryInitialize ();
			Vector2 sizeDelta = rectTransform.sizeDelta;
			return rectTransform.TransformPoint (new Vector2(sizeDelta.x * .5f, sizeDelta.y * .5f));
		}
		
		public Vector2Int ScreenPositionToGrid (Vector2 screenPosition)
		{
			Vector2 localPos = ScreenToLocalRectPosition (screenPosition);
			Vector2 sizeDelta = rectTransform.sizeDelta;
			localPos.x += sizeDelta.x * .5f;
			localPos.y += sizeDelta.y * .5f;
			
			Vector2 cellSize = CellSize;
			return new (
				Mathf.FloorToInt (localPos.x / cellSize.x),
				size.y - 1 - Mathf.FloorToInt (localPos.y / cellSize.y));
		}
		
		public Vector2 ScreenToLocalRectPosition (Vector2 screenPosition)
		{
			RectTransformUtility.ScreenPointToLocalPointInRectangle (
				rectTransform,
				screenPosition,
				(canvas.renderMode == RenderMode.ScreenSpaceOverlay) ? null : canvas.worldCamera,
				out Vector2 localPos
			);
			
			return localPos;
		}
		
		public Vector3 GetLocalCorner (OrdinalDirection direction)
		{
			return direction switch {
				OrdinalDirection.UpperRight => corners[2],
				OrdinalDirection.BottomLeft => corners[0],
				OrdinalDirection.BottomRight => corners[3],
				OrdinalDirection.UpperLeft => corners[1],
				_ => corners[0]
			};
		}
		
		public bool IsAllowedRotation (int rotationIndex)
		{
			CardinalDirection direction = (CardinalDirection)rotationIndex;
			return allowedRotations.HasDirection (direction);
		}

		public InventoryGrid GetNavigationGrid (Vector2Int point, Vector2Int lastPoint, CardinalDirection direction, Vector2Int shape, out Vector2Int nextPoint)
		{
			TryInitialize ();
			nextPoint = point;
			
			InventoryGrid newGrid = this;
			// The shape is tested at the new point. If it leaves the grid, focus goes to the
			// nearest neighbour cell, or else wraps to the opposite side.
			if (nextPoint.x < 0 || nextPoint.x + shape.x > size.x || nextPoint.y < 0 || nextPoint.y + shape.y > size.y) 
			{
				// The neighbour search starts from lastPoint, the cell still inside this grid, not
				// from the point outside it.
				if (TryGetNeighborCell (lastPoint, direction, out InventoryCell neighbor))
				{
					nextPoint = neighbor.Coordinate;
					newGrid = neighbor.Grid;
				}
				else
				{
					if (nextPoint.x < 0)
						nextPoint.x = Mathf.Max (newGrid.Width - shape.x, 0);
					
					else if (nextPoint.x + shape.x > size.x)
						nextPoint.x = 0;
					
					else if (nextPoint.y < 0)
						nextPoint.y = Mathf.Max (newGrid.Height - shape.y, 0);

					else if (nextPoint.y + shape.y > size.y)		
						nextPoint.y = 0;

					nextPoint = newGrid.GetClampedPoint (nextPoint);
				}
			}
			
			return newGrid;
		}
		
		private bool TryGetNeighborCell (Vector2Int point, CardinalDirection direction, out InventoryCell cell)
		{
			var targets = GetNeighborTargets (direction);
			
			// Without configured targets, or with a start point that is not a cell, there is no
			// neighbour and the caller wraps instead.
			if (targets != null && targets.Length > 0 && TryGetCell (point, out var startCell))
			{
				Vector2Int targetStartPoint;
				InventoryCell targetCell;
				Vector3 targetCellCenter;
				
				Vector3 startCellCenter = startCell.GetCenter ();
				float closestDistance = float.MaxValue;
				bool anyFound = false;
				
				cell = null;
				// Both centres go into panel space so cells of different grids can be compared.
				startCellCenter = panel.RectTransform.InverseTransformPoint (startCellCenter);
				
				foreach (InventoryGrid grid in targets)
				{
					// This picks which row or column of the target grid is scanned. Vertical moves
					// scan along x and horizontal moves along y. Up and Left both start from the
					// far corner.
					Vector2Int edgePoint = direction switch {
						CardinalDirection.Up => new (grid.Width - 1, grid.Height - 1),
						CardinalDirection.Down => new (grid.Width - 1, 0),
						CardinalDirection.Left => new (grid.Width - 1, grid.Height - 1),
						CardinalDirection.Right => new (0, grid.Height - 1),
						_ => new (0, 0)
					};
				
					bool lateralAxis = direction.IsVerticalAxis ();
					int loopLimit = (lateralAxis) ? edgePoint.x : edgePoint.y;

					for (int i = 0; i <= loopLimit; i++)
					{
						targetStartPoint = new (
							(lateralAxis) ? i : edgePoint.x,
							(lateralAxis) ? edgePoint.y : i
						);
						
						targetCell = grid.GetCell (targetStartPoint);
						
						targetCellCenter = targetCell.GetCenter ();
						targetCellCenter = panel.RectTransform.InverseTransformPoint (targetCellCenter);
						
						// Only the distance across the axis counts, so the closest row or column
						// is picked regardless of how far away the grid is.
						float distance = (lateralAxis) ?
							Mathf.Abs (startCellCenter.x - targetCellCenter.x) :
							Mathf.Abs (startCellCenter.y - targetCellCenter.y);
						
						if (distance < closestDistance)
						{
							closestDistance = distance;
							cell = targetCell;
							anyFound = true;
						}
					}
				}
				
				return anyFound;
			}
			
			cell = null;
			return false;
		}
		
		private InventoryGrid[] GetNeighborTargets (CardinalDirection direction)
		{
			return direction switch {
				CardinalDirection.Up => navigation.upTargets,
				CardinalDirection.Left => navigation.leftTargets,
				CardinalDirection.Down => navigation.downTargets,
				CardinalDirection.Right => navigation.rightTargets,
				_ => null
			};
		}

		
		// Generation
		
		private void GenerateCells ()
		{
			// Note this panel has a bounds based on the parent resolution.
			// The items parented to the panel are not clipped.
			
			// The static bounds of the panel at its original size.
			// (won't change based on cached grid size, the item mask is purely visual).
			Vector2 worldSize = new Vector2 (referenceWorldSize.x, referenceWorldSize.y);
					
			// Get bottom left most position (in local space)
			Vector3 leftUpperWorldCorner = new Vector3 (-worldSize.x / 2, -worldSize.y / 2, 0f);
			
			// These values will update based on new grid size.
			Vector2 cellSize = CellSize;
			
			// Half a cell, to center each cell on its grid slot.
			Vector3 cellWorldCorner = new Vector3 (cellSize.x / 2, cellSize.y / 2, 0f);
			
			// Generate reference grid, for the resulting cached grid cell size.
			cellPool = new Pool<InventoryCell> (() => {
				InventoryCell newCell = Instantiate (cellPrefab);
				newCell.transform.SetParent (rectTransform);
				newCell.transform.localScale = Vector3.one;
				return newCell;
			}, 0, true);
			
			cells = new InventoryCell[size.x * size.y];
			cellGrid = new InventoryCell[size.x, size.y];
			InventoryCell cell;
			
			int index = 0;
			for (int y = 0; y < size.y; y++)
			{
				Vector2Int coordinate;
				for (int x = 0; x < size.x; x++) {
					coordinate = new (x, y);
					// Cells take raycasts only when the Grid show flag is set.
					cell = CreateCell (coordinate, HasShowFlags (InventoryShowFlags.Grid));
					
					cell.name = $"Cell {index}";
					cell.gameObject.layer = gameObject.layer;
					// Row y is flipped so that y=0 is the top row. Example: size.y=3 puts y=0 at
					// row offset 2.
					cell.RectTransform.localPosition = leftUpperWorldCorner +
						new Vector3 (cellSize.x * x, cellSize.y * (size.y - 1 - y), 0f) + 
						cellWorldCorner;

					cell.RectTransform.localRotation = Quaternion.identity;
					cell.RectTransform.sizeDelta = cellSize;
					
					// New cells take their state from the item grid, which after a resize is still
					// empty at this point, so cells start Empty.
					cell.SetState (GetNextCellState (coordinate));
					cells[index] = cell;
					cellGrid[x, y] = cell;
					
					index++;
				}
			}

			// Corners are read after the size is set, so they match the reference bounds that
			// placement later uses.
			rectTransform.sizeDelta = worldSize;
			corners = new Vector3[4];
			rectTransform.GetLocalCorners (corners);
			
			if (label)
			{
				RectTransform labelRect = label.GetComponent<RectTransform> ();
				InventoryConfig config = inventory.Config;
				Vector3 labelCorner = GetLocalCorner (config.labelCornerAnchor);
				labelCorner = rectTransform.TransformPoint (labelCorner + config.labelOffset);
				labelRect.position = labelCorner;
				label.SetColorGradientPreset (config.labelEmptyGradient);
			}
			
			generatedCells = true;
		}
		
		private InventoryCell CreateCell (Vector2Int coordinate, bool raycastTarget)
		{
			InventoryCell cell = cellPool.Take ();
			cell.Grid = this;
			
			cell.SetCoordinate (coordinate);
			cell.SetState (InventoryCellState.Empty);
			cell.gameObject.SetActive (true);
			cell.Resize (CellSize);
			cell.transform.SetAsLastSibling ();
			cell.UpdateOpacity (cellOpacity);
			
			if (cell.Background) cell.Background.raycastTarget = raycastTarget;
			
			return cell;
		}

		private void RecycleCell (InventoryCell cell)
		{
			cell.gameObject.SetActive (false);
			cellPool.Recycle (cell);
		}


		// Cells
		
		/// Gets a cell by its local position in the panel.
		public bool TryGetCell (Vector2 position, out InventoryCell cell)
		{
			TryInitialize ();
			
			Vector2Int coordinate = Vector2Int.zero;
            Vector2 sizeDelta = rectTransform.sizeDelta;
            position.x += sizeDelta.x * .5f;
            position.y += sizeDelta.y * .5f;

            Vector2 cellSize = CellSize;
            // The position is shifted from a centred rect to the bottom-left, then y is flipped to
            // grid rows counted from the top.
            coordinate = new (Mathf.FloorToInt (position.x / cellSize.x), size.y - 1 - Mathf.FloorToInt (position.y / cellSize.y));
            
            if (IsWithinGrid (coordinate))
            {
				cell = GetCell (coordinate);
				return true;
            }
            
            cell = null;
			return false;
		}
		
		/// Gets a border cell, based on the cardinal axis facing direction. The position is based on the respective axis, not retained on the other.
		public bool TryGetBorderCell (float edgePosition, CardinalDirection direction, out InventoryCell cell)
        {
	        TryInitialize ();
	        
	        Vector2Int coordinate = Vector2Int.zero;
	        Vector2 cellSize = CellSize;
	        
	        if (direction is CardinalDirection.Up or CardinalDirection.Down)
	        {
		        // The position gives the coordinate along the edge. The switch below pins the
		        // other axis to the border row or column.
		        coordinate.x = Mathf.FloorToInt (edgePosition / cellSize.x);
	        }
	        else
	        {
		        coordinate.y = size.y - 1 - Mathf.FloorToInt (edgePosition / cellSize.y);
	        }

	        switch (direction) {
		        // Up means the top row (y=0) because grid y grows downward.
		        case CardinalDirection.Up:		coordinate.y = 0;			break;
		        case CardinalDirection.Down:	coordinate.y = size.y - 1;	break;
		        case CardinalDirection.Left:	coordinate.x = 0;			break;
		        case CardinalDirection.Right:	coordinate.x = size.x - 1;	break;
	        }

	        return TryGetCell (coordinate, out cell);
        }

		/// Gets a cell by the local grid coordinate.
		public bool TryGetCell (Vector2Int coordinate, out InventoryCell cell)
		{
			TryInitialize ();
            
			if (IsWithinGrid (coordinate)) {
				cell = cellGrid[coordinate.x, coordinate.y];
				return true;
			}

			cell = null;
			return false;
		}
        
        /// Gets a cell by the local grid coordinate.
        public InventoryCell GetCell (Vector2Int coordinate)
        {
            return (HasInitialized && IsWithinGrid (coordinate)) ? cellGrid[coordinate.x, coordinate.y] : (null);
        }
        
        public void UpdateCellOpacity ()
        {
	        TryInitialize ();
	        for (int i = cells.Length, j = 0; j < i; j++) {
		        cells[j].UpdateOpacity (gridOpacity);
	        }
        }


        // Cell State
        
        /// Sets all grid cells to the specified state, regardless whether it is occupied.
        public void SetCellState (InventoryCellState state)
        {
	        TryInitialize ();
	        
	        for (int i = cells.Length, j = 0; j < i; j++) {
		        cells[j].SetState (state);
	        }
        }
        
        /// Sets a single grid cell's state.
        public void SetCellState (Vector2Int point, InventoryCellState state)
        {
	        TryInitialize ();
	        
	        if (!IsWithinGrid (point))
		        return;
	        
	        // This is the row-major index that matches the cells order built in GenerateCells.
	        int cellIndex = point.y * size.x + point.x;
	        cells[cellIndex].SetState (state);
        }
        
        /// Sets the grid cells of an item to a single state.
        public void SetCellState (InventoryItem item, InventoryCellState state)
        {
	        TryInitialize ();
	        
	        Vector2Int start = item.Min;
	        Vector2Int target = item.Max;
	        
	        // Min is inclusive and Max exclusive, so a 2x1 item at (1,0) covers (1,0) and (2,0).
	        for (int x = start.x; x < target.x; x++)
		        for (int y = start.y; y < target.y; y++) {
			        SetCellState (new Vector2Int (x, y), state);
		        }
        }
        
        public void SetCellState (Vector2Int min, Vector2Int max, InventoryCellState state)
        {
	        TryInitialize ();
	        
	        for (int x = min.x; x < max.x; x++)
		        for (int y = min.y; y < max.y; y++) {
			        SetCellState (new Vector2Int (x, y), state);
		        }
        }

		public void ClearCellState ()
        {
	        TryInitialize ();
	        
	        for (int i = cells.Length, j = 0; j < i; j++) {
		        ClearCellState (cells[j].Coordinate);
	        }
        }

        public void ClearCellState (Vector2Int point)
        {
	        // The state is restored from occupancy: Equipped, Occupied or Empty.
	        SetCellState (point, GetNextCellState (point));
        }
        
        public void ClearCellState (InventoryItem item)
        {
	        TryInitialize ();
	        
	        Vector2Int start = item.Min;
	        Vector2Int target = item.Max;
	        
	        for (int x = start.x; x < target.x; x++)
		        for (int y = start.y; y < target.y; y++) {
			        Vector2Int point = new (x, y);
			        SetCellState (point, GetNextCellState (point));
		        }
        }
        
        /// Resets the specified item bounds to the original state.
        public void ClearCellState (Vector2Int min, Vector2Int max)
        {
	        TryInitialize ();
	        
	        for (int x = min.x; x < max.x; x++) {
		        for (int y = min.y; y < max.y; y++) {
			        Vector2Int point = new (x, y);
			        SetCellState (point, GetNextCellState (point));
		        }
	        }
        }

        public void FadeCellsIn (float duration)
        {
            TryInitialize ();
            
            for (int i = cells.Length, j = 0; j < i; j++) {
	            cells[j].FadeIn (duration);
            }

            if (label) {
	            label.FadeIn (duration);
            }
        }
        
        public void StopCellsFade ()
        {
            TryInitialize ();
            
            for (int i = cells.Length, j = 0; j < i; j++) {
	            cells[j].StopFade ();
            }
        }


        // Items
        
        public bool AllowEquipType (InventoryItemEquipFlags equipType)
        {
	        // Required and Locked items go only to equip grids, Optional to equip or storage, and
	        // everything else only to storage. A grid type with both flags set fails these
	        // equality checks.
	        if (equipType is InventoryItemEquipFlags.Required or InventoryItemEquipFlags.Locked)
	        {
		        return gridType == InventoryGridTypeFlags.Equip;
	        }
	        
	        if (equipType is InventoryItemEquipFlags.Optional)
	        {
		        return gridType is InventoryGridTypeFlags.Equip or InventoryGridTypeFlags.Storage;
	        }
	        
	        return gridType == InventoryGridTypeFlags.Storage;
        }
        
        public bool AllowItemCount (int count)
        {
	        bool countRestricted = true;
	        
	        // A max of -1 means no limit on the count.
	        if (maxItemCount != -1)
		        countRestricted = count <= maxItemCount;
	        
	        return countRestricted;
        }

        public bool AllowItemType (InventoryItemConfig itemConfig)
        {
	        // Item flags.
	        if (!itemConfig.CanBeStored)
	        {
		        // A non-storable item is refused only by storage grids. Other grid types still run
		        // the group test.
		        if (gridType == InventoryGridTypeFlags.Storage)
					return false;
	        }
	        
	        return AllowItemType (itemConfig.ItemGroup, itemConfig.SubGroupIndex);
        }
        
        public bool AllowItem (InventoryItem item)
        {
	        // Item flags.
	        if (!item.CanBeStored)
	        {
		        if (gridType == InventoryGridTypeFlags.Storage)
					return false;
	        }
	        
	        return AllowItemType (item.ItemGroup, item.SubGroupIndex);
        }
        
        public bool AllowItemType (ItemGroups itemGroup)
        {
	        return AllowItemType (itemGroup, -1);
        }

        public bool AllowItemType (ItemGroups itemGroup, int subGroupIndex)
        {
	        // A grid sub group of -1 accepts any sub group. A -1 item sub group matches only grids
	        // with -1.
	        return (itemSortFlags & itemGroup.ToSortFlags ()) != 0 &&
	               (this.subGroupIndex == -1 || this.subGroupIndex == subGroupIndex);
        }

        public void UpdateQuantityCount ()
        {
            TryInitialize ();
            
            if (label && showLabelOnEmpty)
            {
	            label.gameObject.SetActive (items.Count == 0);
            }
            
	        if (quantityCounter) {
		        int totalCount = 0;

		        int itemCount = items.Count;
		        if (itemCount > 0) {
			        for (int i = 0; i < itemCount; i++) {
				        totalCount += items[i].Quantity;
			        }
		        }
		        
		        quantityCounter.SetValue (totalCount);
	        }
        }
        
        public bool ContainsItem (InventoryItem item)
        {
            return items.Contains (item);
        }
        
        public bool TryGetItem (Vector2Int point, out InventoryItem item)
        {
            TryInitialize ();
            
            if (IsWithinGrid (point))
            {
                item = itemGrid[point.x, point.y];
                return (item != null);
            }
            
            item = null;
            return false;
        }
        
        public bool HasQuantity <T> (T prefab) where T : InventoryItemConfig
        {
            return GetQuantity (prefab) > 0;
        }
        
        public bool HasQuantity <T> (T prefab, int quantity) where T : InventoryItemConfig
        {
            return GetQuantity (prefab) >= quantity;
        }
        
        public bool HasQuantity <T> (T prefab, bool allowVariants, int quantity) where T : InventoryItemConfig
        {
            return GetQuantity (prefab, allowVariants) >= quantity;
        }
        
        public int GetQuantity <T> (T itemConfig) where T : InventoryItemConfig
        {
            return GetQuantity (itemConfig, false);
        }
        
        public int GetQuantity <T> (T itemConfig, bool allowVariants) where T : InventoryItemConfig
        {
            if (!HasInitialized)
                return 0;
            
            int totalCount = 0;

            int itemCount = items.Count;
            if (itemCount > 0)
            {
                InventoryItem item;
                for (int i = 0; i < itemCount; i++)
                {
                    item = items[i];
                    if (item.IsItemType (itemConfig, allowVariants))
                    {
                        totalCount += item.Quantity;
                    }
                }
            }
            
            return totalCount;
        }

        /// <summary>
        /// Searches all grid items for the specified item type and returns the first found <paramref name="foundItem"/>.
        /// </summary>
        public bool TryGetFirstItem <T> (InventoryItemConfig itemConfig, out T foundItem) where T : InventoryItem
		{
	        return TryFindItem (itemConfig, InventoryFilterParams.Default, out foundItem);
        }
        
        /// <summary>
        /// Searches all grid items for the specified item type and returns the first found <paramref name="foundItem"/>.
        /// </summary>
        public bool TryGetFirstItem <T> (InventoryItemConfig itemConfig, InventoryFilterParams filter, out T foundItem) where T : InventoryItem
		{
			filter.gridOption = InventoryGridSearchOptions.First;
	        return TryFindItem (itemConfig, filter, out foundItem);
        }
        
        /// <summary>
        /// Searches all grid items for the specified item type and returns the first found <paramref name="foundItem"/>.
        /// </summary>
        public bool TryFindItem <T> (InventoryItemConfig itemConfig, InventoryFilterParams filter, out T foundItem) where T : InventoryItem
        {
	        bool allowVariants = filter.AllowVariants;
	        InventoryGridSearchOptions gridOption = filter.gridOption;
	        
	        if (GetItems (gridOption, out List<InventoryItem> foundList) > 0)
            {
	            foreach (InventoryItem item in foundList) {
		            if (item.IsItemType (itemConfig, allowVariants) && item.IsValid (filter)) {
			            foundItem = item as T;
			            return true;
		            }
	            }
            }
			
			foundItem = null;
			return false;
        }
        
        public bool TryFindItemWithLoadableType (InventoryItemConfig loadableType, InventoryFilterParams filter, out InventoryItem foundItem)
        {
	        InventoryGridSearchOptions gridOption = filter.gridOption;
	        
	        if (GetItems (gridOption, out List<InventoryItem> foundList) > 0)
            {
	            foreach (InventoryItem item in foundList) {
		            if (item.CanLoadType (loadableType)) {
			            foundItem = item;
			            return true;
		            }
	            }
            }
			
			foundItem = null;
			return false;
        }
        
        public int TryFindItemsWithLoadableType (InventoryItemConfig loadableType, InventoryFilterParams searchParams, out InventoryItem[] foundItems)
		{
			InventoryGridSearchOptions gridOption = searchParams.gridOption;
			int foundCount;
			
			foundCount = GetItems (gridOption, out List<InventoryItem> foundList);
	        
	        // Output.
	        int count = 0;

	        if (foundCount > 0)
            {
	            for (int i = 0; i < foundCount; i++)
	            {
		            if (foundList[i].CanLoadType (loadableType))
		            {
			            // Matches are written into the shared reusable array and only the first
			            // count entries belong to this call. A later call that uses the same array
			            // overwrites them.
			            ReusableArrayHolder.Items[count] = foundList[i];
			            count++;
		            }
	            }
            }
	            
	        foundItems = ReusableArrayHolder.Items;
	        return count;
        }
        
        /// <returns>A collection of grid items of matching <see cref="searchType"/> options.</returns>
        private int GetItems (InventoryGridSearchOptions searchType, out List<InventoryItem> foundItems)
        {
            TryInitialize ();
	        // The returned list is shared across calls, so a caller must finish reading it before
	        // any other search on any grid runs.
	        ReusableArrayHolder.ItemList.Clear ();   // Avoid garbage collection, reuse the same list across calls.
            
            InventoryItem item;
	        Vector2Int point;
	        
            switch (searchType)
            {
	            case InventoryGridSearchOptions.First:
	            {
		            point = Vector2Int.zero;
		            
		            for (int y = 0; y < Height; y++) {
			            for (int x = 0; x < Width; x++) {
				            point.x = x;
				            point.y = y;
				            
				            // A multi-cell item fills several grid points, so the Contains check
				            // keeps it to one entry, placed in the row-major order where it is
				            // first met.
				            if (this.TryGetItemAtPoint (point, out item) && !ReusableArrayHolder.ItemList.Contains (item)) {
					            ReusableArrayHolder.ItemList.Add (item);
				            }
			            }
		            }
		            
		            break;
	            }
	            
	            
	            case InventoryGridSearchOptions.Last:
	            {
		            point = Vector2Int.zero;
		            
		            for (int y = Height - 1; y >= 0; y--) {
			            for (int x = Width - 1; x >= 0; x--) {
				            point.x = x;
				            point.y = y;
				            
				            if (this.TryGetItemAtPoint (point, out item) && !ReusableArrayHolder.ItemList.Contains (item)) {
					            ReusableArrayHolder.ItemList.Add (item);
				            }
			            }
		            }

		            break;
	            }


	            case InventoryGridSearchOptions.Random:
	            {
		            if (items.Count > 0)
		            {
			            // Only one random item is chosen, so a Random search tests a single
			            // candidate and can fail while other items would match.
			            item = items[MathHelper.RandomInt (0, items.Count)];
			            ReusableArrayHolder.ItemList.Add (item);
		            }
		            break;
	            }
            }
            
            foundItems = ReusableArrayHolder.ItemList;
            return ReusableArrayHolder.ItemList.Count;
        }
        
		public bool HasItemOfType (InventoryItemConfig itemType, InventoryFilterParams filter)
		{
			bool allowVariants = filter.AllowVariants;
	        InventoryGridSearchOptions gridOption = filter.gridOption;
	        
            GetItems (gridOption, out List<InventoryItem> foundList);
            
            foreach (InventoryItem item in foundList) {
	            if (item.IsItemType (itemType, allowVariants) && item.IsValid (filter)) {
		            return true;
	            }
            }
            
            return false;
        }
        
        public bool HasItemWithSpace <T> (T itemConfig) where T : InventoryItemConfig
        {
			foreach (InventoryItem item in items)
			{
				// Variants are always allowed here, which differs from TryGetFirstItemWithSpace
				// where the caller chooses.
				if (item.CanStack (itemConfig, true))	// The same as other inventory methods with allow variants.
					return true;
			}
			
			return false;
        }
        
        public bool TryGetFirstItemWithSpace <T> (T itemConfig, bool allowVariants, out InventoryItem foundItem) where T : InventoryItemConfig
		{
	        for (int y = 0; y < Height; y++) {
		        for (int x = 0; x < Width; x++) {
			        if (this.TryGetItemAtPoint (new (x, y), out foundItem)) {
				        if (foundItem.CanStack (itemConfig, allowVariants))
					        return true;
			        }
		        }
	        }
			
			foundItem = null;
			return false;
        }
        
        public bool FindCombinableItem (InventoryItem item, out InventoryItem foundItem)
        {
	        for (int y = 0; y < Height; y++) {
		        for (int x = 0; x < Width; x++) {
			        if (this.TryGetItemAtPoint (new (x, y), out foundItem)) {
				        if (item.CanCombine (foundItem)) {
					        return true;
				        }
			        }
		        }
	        }
	        
	        foundItem = null;
	        return false;
        }
        
		/// <summary>
		/// Performs a check over the metrics for the inventory grid.<br/>
		/// If the item is intended to be equipped, the most suitable match will be selected.<br/>
		/// For storage, the first free place will be chosen.
		/// </summary>
		/// <returns>True if able to be placed using standard grid rules, else False.</returns>
		public bool CanAddItem (InventoryItem item)
		{
			TryInitialize ();
			
			// Check max count.
			if (!AllowItemCount (ItemCount + 1))
				return false;
			
			// A stackable item with room in an existing stack passes without needing free cells.
			if (item.StackCountMax > 0 && this.HasItemWithSpace (item.ItemType))
				return true;
			
			// This is only a size check against the grid, not a check for free cells, so
			// TryPlaceItem can still fail to place.
			if (ItemCount < MaxItemCount && CanFitItem (item))
				return true;
			
			return false;
		}
		
		public ItemTransferResult TryPlaceItem (InventoryItem item, float height)
		{
			TryInitialize ();
			
			ItemTransferResult itemResult = ItemTransferResult.None;
			if (!CanFitItem (item))
				return itemResult;
			
			int itemCount = item.Quantity;
			
			// Stack into existing items first, and only place the rest as a new item. A stack max
			// of one or less skips this loop entirely.
			while (item.StackCountMax > 1 && item.Quantity > 0 && this.TryGetFirstItemWithSpace (item.ItemType, true, out InventoryItem otherItem))
			{
				// Move only what fits. Example: stack space 3 and quantity 5 moves 3 and leaves 2
				// to place.
				int difference = Mathf.Min (otherItem.StackSpace, item.Quantity);
				
				item.ModifyQuantity (-difference);
				otherItem.ModifyQuantity (difference);
				
				// When the whole quantity is absorbed into other stacks, the incoming item object
				// is destroyed, so callers must not use it after a Complete result from this path.
				if (item.Quantity <= 0)
				{
					itemResult = ItemTransferResult.Complete;
					Destroy (item.gameObject);
					return itemResult;
				}
				
				// Partial means some quantity moved into stacks. It stays Partial unless the rest
				// is placed afterwards.
				if (item.Quantity < itemCount) {
					itemResult = ItemTransferResult.Partial;
				}
			}
			
			if (item.Quantity > 0 && GetFirstAvailablePlace (item, out InventoryGridVector gridVector))
			{
				PlaceItem (item, gridVector, height);
				itemResult = ItemTransferResult.Complete;
			}
			
			return itemResult;
		}
		
		/// <param name="height">The placement along the z axis</param>
		public void PlaceItem (InventoryItem item, Vector2Int point, float height)
		{
			PlaceItem (item, new InventoryGridVector (point, item.RotatedIndex), height);
		}
        
        /// <param name="height">The placement along the z axis</param>
        public void PlaceItem (InventoryItem item, Vector2Int point, int rotation, float height)
		{
			PlaceItem (item, new InventoryGridVector (point, rotation), height);
		}
        
        /// <param name="height">The placement along the z axis</param>
        public void PlaceItem (InventoryItem item, InventoryGridVector gridVector, float height)
        {
	        TryInitialize ();

	        // For an item already in the grid, its old grid points and cell states are cleared
	        // before the new position is written. Otherwise its old cells would stay marked as
	        // occupied.
	        if (items.Contains (item))
	        {
		        ClearGridPoints (item);	// Clear items around the current position, that are not overlapping with new position.
		        ClearCellState (item);
	        }
	        else
	        {
		        int prevItemCount = items.Count;
		        items.Add (item);
		        
		        // The label switches gradient only when the grid goes from empty to having items.
		        // RemoveItem does the reverse.
		        if (label && prevItemCount == 0)
		        {
			        label.SetColorGradientPreset (inventory.Config.labelSelectGradient);
		        }
	        }
	        
	        Vector2Int point = gridVector.Coordinate;
	        int rotation = gridVector.rotation;
	        
	        // Find allowed rotation.
	        while (allowedRotations != 0 && !IsAllowedRotation (rotation))
		        rotation = rotation.AddCardinalIndex (1);
	        
	        item.SetGridPlacement (this, point);
	        item.SetGridRotation (rotation);

	        int itemWidth = 0;
	        int itemHeight = 0;
	        
	        // Just to be safe, check the grid type.
	        if (gridType == InventoryGridTypeFlags.Equip)
	        {
		        itemWidth = 1;
		        itemHeight = 1;
	        }
	        else
	        {
		        itemWidth = item.Width;
		        itemHeight = item.Height;
	        }

	        Vector2 localPosition = GetLocalCorner (OrdinalDirection.UpperLeft);
	        Vector2 cellSize = CellSize;
	        
	        // Grid y runs from the top down, so y is subtracted from the upper-left corner.
	        localPosition.x += point.x * cellSize.x;						// point.x * (x axis - resize result) 	- left to right
	        localPosition.y -= point.y * cellSize.y;						// point.y * (y axis - resize result) 	- top to bottom
	        // The model pivot is at its centre, so it is shifted by half the item footprint.
	        // Example: a 2x1 item is shifted by one cell in x and half a cell in y.
	        localPosition.x += itemWidth * 0.5f * cellSize.x;	// adjust for item pivot
	        localPosition.y -= itemHeight * 0.5f * cellSize.y;	// adjust for item pivot
	        
	        // Negative z raises the item off the panel face by the given height.
	        Vector3 worldPosition = rectTransform.TransformPoint (new (localPosition.x, localPosition.y, -height));
	        Quaternion rotationFinal = rectTransform.rotation * Quaternion.Euler (0f, 180f, item.RotationAngle);
	        
	        if (item.Model)
	        {
		        if (gameObject.activeSelf)
			        item.ShowModel (true);	// if grid is active and shown (taking into account the active state due to object pooling and instantiation in same frame)
		        
		        item.Model.Pivot.SetPositionAndRotation (worldPosition, rotationFinal);
		        // The model is parented to the panel, not to this grid, with its world pose kept,
		        // so the model is not in the grid's hierarchy that Resize walks.
		        item.Model.Pivot.SetParent (panel.RectTransform, true);
		        
		        item.UpdateIconOrientation (height);
	        }

	        
	        item.OnGridPlace ();
	        
	        item.SetIconShowFlags (iconFlags);
	        item.SetShowFlags (showFlags);
	        item.ApplyShowFlags (true);
	        
	        // Item Grid
	        if (gridType == InventoryGridTypeFlags.Equip)
	        {
		        // An equip grid always stores its one item at the origin, whatever the item's
		        // shape.
		        itemGrid[0, 0] = item;
	        }
	        else
	        {
		        // 'Point' based on the bounds origin, not the application pivot wise.
		        Vector2Int start = item.Min;
		        Vector2Int target = item.Max;
		        
		        for (int x = start.x; x < target.x; x++)
		        {
			        for (int y = start.y; y < target.y; y++)
			        {
				        // Points outside the grid are skipped, so a partly out-of-bounds item only
				        // writes the points that fit.
				        if (IsWithinGrid (new (x, y)))
				        {
					        itemGrid[x, y] = item;
				        }
			        }
		        }
	        }
	        
	        SetCellState (item, InventoryCellState.Occupied);
			item.UpdateItemScales ();
        }
        
		public void SwapItem (InventoryItem newItem, InventoryItem oldItem)
		{
			TryInitialize ();

			// The old item's points are freed first, so the new item can then be placed over the
			// same cells.
			ClearGridPoints (oldItem);
			ClearCellState (oldItem);
			RemoveItem (oldItem);
			
			PlaceItem (newItem, newItem.GridPosition, placeHeight);
			SetCellState (newItem, InventoryCellState.Occupied);
		}
		
		public void ClearGridPoints (InventoryItem item)
		{
			if (!HasInitialized || !items.Contains (item))
				return;
			
			if (gridType == InventoryGridTypeFlags.Equip) {
				itemGrid[0, 0] = null;
				return;
			}
			
			Vector2Int start = item.Min;
			Vector2Int target = item.Max;

			Vector2Int coordinate = Vector2Int.zero;
			for (int x = start.x; x < target.x; x++)
			{
				for (int y = start.y; y < target.y; y++)
				{
					coordinate.x = x;
					coordinate.y = y;
					// A point is cleared only if it still holds this item, so a point now taken by
					// another item is kept.
					if (IsWithinGrid (coordinate) && itemGrid[x, y] == item)
						itemGrid[x, y] = null;
				}
			}
		}
		
        /// Tests whether the item can be added to the grid at the specified point.<br/>
        /// Equipment is only allowed to be placed at zero position, unless the grid prevents it.
        public bool CanAddItemAt (InventoryItem item, Vector2Int point)
		{
			return CanAddShapeAt (point, item.Width, item.Height);
        }
        
        /// Tests whether the item can be added to the grid at the specified point.<br/>
        /// Equipment is only allowed to be placed at zero position, unless the grid prevents it.
        public bool CanAddItemAt (InventoryGridVector vector, InventoryItem item)
		{
			TryInitialize ();
			
			// An equip grid accepts any item as long as it has cells. Occupancy is not checked
			// here.
			if (gridType == InventoryGridTypeFlags.Equip)
			{
				return Width > 0 && Height > 0;
			}
			
			if (!IsWithinGrid (vector.Coordinate))
				return false;

			Vector2Int shape = item.ItemType.GridShape;
			Vector2Int lower = vector.Coordinate;
			Vector2Int upper = vector.Coordinate;
			
			// Odd rotation indexes swap width and height.
			if (vector.rotation % 2 == 0)	// is horizontal dir
			{
				upper += new Vector2Int (shape.x - 1, shape.y - 1);
			}
			else // vertical dir, swap width and height axis
			{
				upper += new Vector2Int (shape.y - 1, shape.x - 1);	// prev-last point pos offsetted by shape
			}
			
			for (int x = lower.x; x <= upper.x; x++)
			{
				for (int y = lower.y; y <= upper.y; y++)
				{
					Vector2Int point = new (x, y);
					if (!IsWithinGrid (point) || !IsOpenPoint (point))
						return false;
				}
			}
			
			return true;
		}
        
        /// Tests whether the inventory item shape can be added to the grid at the specified point.<br/>
        /// Equipment is only allowed to be placed at zero position, unless the grid prevents it.
        /// <param name="point">The reference grid coordinate to check from.</param>
        public bool CanAddShapeAt (Vector2Int point, Vector2Int shape)
        {
			return CanAddShapeAt (point, shape.x, shape.y);
        }
        
        /// Tests whether the inventory item shape can be added to the grid at the specified point.<br/>
        /// Equipment is only allowed to be placed at zero position, unless the grid prevents it.
        /// <param name="point">The reference grid coordinate to check from.</param>
        public bool CanAddShapeAt (Vector2Int point, InventoryShape shape)
        {
			return CanAddShapeAt (point, shape.width, shape.height);
        }
        
        /// Tests whether the inventory item shape can be added to the grid at the specified point.<br/>
        /// Equipment is only allowed to be placed at zero position, unless the grid prevents it.
        /// <param name="point">The reference grid coordinate to check from.</param>
        public bool CanAddShapeAt (Vector2Int point, int width, int height)
        {
            TryInitialize ();
            
            // Equipment is only allowed to be placed at zero position, unless the grid prevents it.
			if (gridType == InventoryGridTypeFlags.Equip)
			{
				// On an equip grid only the origin matters, and the point and shape are ignored.
				return IsOpenPoint (Vector2Int.zero);
			}
			
			if (!IsWithinGrid (point))
				return false;
			
			
			// Calculate placement bounds for testing it against the grid walls and existing items.
			Vector2Int lower = point;
			// The upper bound is inclusive. A width or height of zero or less makes the loops run
			// no times and returns true.
			Vector2Int upper = point + new Vector2Int (width - 1, height - 1);
			
			for (int x = lower.x, xLimit = upper.x + 1; x < xLimit; x++)
			{
				for (int y = lower.y, yLimit = upper.y + 1; y < yLimit; y++)
				{
					Vector2Int coordinate = new (x, y);
					if (!IsOpenPoint (coordinate))
						return false;
				}
			}
			
			return true;
		}
        
        /// Tests whether in the inventory item shape can be added to the grid at the specified point.<br/>
        /// Equipment is only allowed to be placed at zero position, unless the grid prevents it.<br/>
        /// Returns true if found a placement coordinate for the shape. Also sets the grid results to the <see cref="foundVector"/> value.
        /// <param name="bounds">The grid bounds for highight, mostly elligible anchor placements and heigher size of the shape.</param>
        /// <param name="shape">The grid size for the highlight and the item. If the item highlight spans bigger than the <see cref="bounds"/> the further highlight will be culled.</param>
        public bool CanAddShapeAt (Vector2Int bounds, Vector2Int shape, bool allowRotated, out InventoryGridVector foundVector)
        {
	        TryInitialize ();
	        
	        if (gridType == InventoryGridTypeFlags.Equip)
	        {
		        // On an equip grid that cannot fit, control falls through to the failure return.
		        if (CanFitShape (Vector2Int.one))
		        {
			        foundVector = InventoryGridVector.zero;
			        return true;
		        }
	        }
	        else if (CanFitShape (shape, allowRotated))
	        {
		        Vector2Int lower = bounds;
		        // Anchors are scanned only inside the bounds region, row by row, trying the normal
		        // orientation before the rotated one.
		        Vector2Int upper = new (bounds.x + shape.x - 1, bounds.y + shape.y - 1);
		        
		        for (int y = lower.y; y <= upper.y; y++)
		        {
			        for (int x = lower.x; x <= upper.x; x++)
			        {
				        Vector2Int coordinate = new (x, y);
				        
				        if (IsWithinGrid (coordinate))
				        {
					        if (CanAddShapeAt (coordinate, shape.x, shape.y))     // normal size
					        {
						        foundVector = new (coordinate);
						        return true;
					        }
					        
					        if (allowRotated && CanAddShapeAt (coordinate, shape.y, shape.x))
					        {
						        foundVector = new (coordinate, 1);
						        return true;
					        }
				        }
			        }
		        }
	        }
	        
	        foundVector = InventoryGridVector.zero;
	        return false;
        }

		public void ModifyItemQuantity (InventoryItem item, int quantity)
		{
			item.ModifyQuantity (quantity);
			
			// When quantity drops to zero or below, the item is taken out of the grid but not
			// destroyed.
			if (item.Quantity <= 0)
				RemoveItem (item);
		}

        public void RemoveItem (InventoryItem item)
		{
			if (HasInitialized && items.Contains (item))
			{
				ClearGridPoints (item);
				ClearCellState (item);
				items.Remove (item);
				
				if (label && items.Count == 0)
				{
					label.SetColorGradientPreset (inventory.Config.labelEmptyGradient);
				}
			}
		}

		public bool CanFitShape (Vector2Int shape, bool allowRotated = true)
		{
			// Just to be safe.
			if (gridType == InventoryGridTypeFlags.Equip) {
				return Width > 0 && Height > 0;
			}
			
			// The shape fits if either orientation fits within the grid size. This ignores
			// occupancy.
			return (shape.x <= Width && shape.y <= Height) || (allowRotated && shape.y <= Width && shape.x <= Height);
		}
		
		private bool CanFitItem (InventoryItem item, Vector2Int point)
		{
			TryInitialize ();
			
			// Equipment is only allowed to be placed at zero position
			if (gridType == InventoryGridTypeFlags.Equip)
			{
				return IsOpenPoint (Vector2Int.zero);
			}
			
			// Calculate placement bounds for testing it against the grid walls.
			Vector2Int boundsDiff = new (item.Width - 1, item.Height - 1);
			Vector2Int lower = point;
			Vector2Int upper = point + boundsDiff;

			for (int x = lower.x; x <= upper.x; x++)
			{
				for (int y = lower.y; y <= upper.y; y++)
				{
					Vector2Int coordinate = new (x, y);
					if (!IsWithinGrid (coordinate) || !IsOpenPoint (coordinate))
						return false;
				}
			}
			
			return true;
		}

		private bool CanFitItem (InventoryItem item)
		{
			// Just to be safe.
			if (gridType == InventoryGridTypeFlags.Equip) {
				return Width > 0 && Height > 0;
			}
			
			// This is true if either orientation fits within the grid size.
			return !(item.GridShape.x > Width || item.GridShape.y > Height) || (item.GridShape.y <= Width && item.GridShape.x <= Height);
		}

		public bool TryGetItemAtPoint (Vector2Int point, out InventoryItem item) => TryGetItemAtPoint<InventoryItem> (point, out item);

		public bool TryGetItemAtPoint<T> (Vector2Int point, out T item) where T : InventoryItem
		{
			TryInitialize ();
			
			// Actual item.
			if (IsWithinGrid (point) && items.Count > 0)
			{
				item = itemGrid[point.x, point.y] as T;
				if (item != null)
					return true;
			}
			
			// Greater than, and zero boundary values.
			item = null;
			return false;
		}
		
		/// <summary>
		/// Check grid for any free place.
		/// </summary>
		public bool GetFirstAvailablePlace (InventoryItem item, out InventoryGridVector gridVector)
		{
			TryInitialize ();
			
			if (CanFitItem (item))
			{
				Vector2Int point;
				Vector2Int shape = item.GridShape;
				Vector2Int shapeRotated = new (shape.y, shape.x);
				
				// The scan is row-major from the top-left. At each point the normal orientation is
				// tried before rotation 1.
				for (int y = 0; y < Height; y++)
				{
					for (int x = 0; x < Width; x++)
					{
						point = new (x, y);
						if (CanAddShapeAt (point, shape.x, shape.y))	// normal shape
						{
							gridVector = new (point);
							return true;
						}
						
						if (CanAddShapeAt (point, shapeRotated.x, shapeRotated.y))	// rotated shape
						{
							gridVector = new (point, 1);
							return true;
						}
					}
				}
			}
			
			gridVector = InventoryGridVector.zero;
			return false;
		}

		public Vector2Int GetCenterPoint ()
		{
			return new (size.x / 2, size.y / 2);
		}
		
		private Vector2Int GetCenterPosition (InventoryItem item)
		{
			// This centres an item's extent in the grid using integer division. Example: a grid
			// width of 5 and Max.x of 2 gives 1.
			return new (
				(size.x - item.Max.x) / 2,
				(size.y - item.Max.y) / 2);
		}
		
		public Vector3 GetPlacementPosition (Vector2Int point, Vector2Int shape)
		{
			if (gridType == InventoryGridTypeFlags.Equip) {
				shape.x = 1;
				shape.y = 1;
			}

			Vector2 localPosition = GetLocalCorner (OrdinalDirection.UpperLeft);
			Vector2 cellSize = CellSize;
			
			localPosition.x += point.x * cellSize.x;
			localPosition.y -= point.y * cellSize.y;
        
			localPosition.x += shape.x * 0.5f * cellSize.x;	// adjust for vertex object pivot
			localPosition.y -= shape.y * 0.5f * cellSize.y;	// adjust for vertex object pivot
		
			return new (localPosition.x, localPosition.y, 0f);
		}

		private bool ItemsOverlap (InventoryItem item, InventoryItem otherItem)
		{
			Vector2Int start = item.Min;
			Vector2Int target = item.Max;

			for (int x = start.x; x < target.x; x++)
			{
				for (int y = start.y; y < target.y; y++)
				{
					if (otherItem.ContainsGridPoint (new (x, y)))
						return true;
				}
			}
			
			return false;
		}

#region Overlap

		/// <summary>
		/// Stores a list of items inside a given bounds on the grid.
		/// </summary>
		/// <param name="item">The external item</param>
		/// <param name="overlapItems">An outputted array of unique items.</param>
		/// <returns>Array limit based on the found unique grid cell items.</returns>
		public int FindOverlapItems (Vector2Int point, InventoryItem item, out InventoryItem[] overlapItems)
		{
			TryInitialize ();
			
			int count = 0;
			overlapItems = ReusableArrayHolder.Items;
			
	        if (items.Count > 0)
	        {
		        Vector2Int start = point;
		        // The box uses the item's current Width and Height from the given point, not its
		        // stored position, so a dragged item can be tested where it would land.
		        Vector2Int target = new (point.x + item.Width, point.y + item.Height);
		        Vector2Int next = Vector2Int.zero;
		        
		        ReusableArrayHolder.ItemHash.Clear ();   // Avoid garbage collection, reuse the same list across calls.
		        
		        for (int x = start.x; x < target.x; x++)
		        {
			        for (int y = start.y; y < target.y; y++)
			        {
				        next.x = x;
				        next.y = y;
				        
				        if (IsWithinGrid (next) && this.TryGetItemAtPoint (next, out InventoryItem foundItem))
				        {
					        if (ReusableArrayHolder.ItemHash.Contains (foundItem))
						        continue;
					        
					        overlapItems[count] = foundItem;
					        ReusableArrayHolder.ItemHash.Add (foundItem);
					        count++;
				        }
			        }
		        }
	        }
	        
	        return count;
		}
		
#endregion


		/// <summary>
		/// Returns the grid coordinate, from which the item starts at (normally in left to right order).
		/// </summary>
		public Vector2Int GetItemCornerSlot (InventoryItem item, OrdinalDirection ordinal)
		{
			Vector2Int point = Vector2Int.zero;
			
			Vector2Int lower = item.Min;
			// Max is exclusive, so one is subtracted to get the last occupied slot.
			Vector2Int upper = new (item.Max.x - 1, item.Max.y - 1);
			
			switch (ordinal)
			{
				case OrdinalDirection.UpperRight:
					point = new (upper.x, lower.y);
					break;
					
				case OrdinalDirection.BottomRight:    // item last point slot
					point = upper;
					break;

				case OrdinalDirection.BottomLeft:
					point = new (lower.x, upper.y);
					break;
					
				case OrdinalDirection.UpperLeft: // item first point slot
					point = lower;
					break;
			}
			
			return point;
		}
		
		/// Registers this grid with the cursor tracking on pointer enter.
        public void OnPointerEnter (PointerEventData eventData)
        {
            if (inventory)
            {
	            // The controller tracks which grids the cursor is over. Enter adds this grid and
	            // exit removes it.
	            inventory.Controller.AddCursorGrid (this, true);
            }
        }

        /// Unregisters this grid from the cursor tracking on pointer exit.
        public void OnPointerExit (PointerEventData eventData)
        {
            if (inventory)
            {
	            inventory.Controller.RemoveCursorGrid (this, true);
            }
        }

        [Serializable]
		public class NavigationSettings
		{
			public InventoryGrid[] upTargets;
			public InventoryGrid[] rightTargets;
			public InventoryGrid[] downTargets;
			public InventoryGrid[] leftTargets;
		}
	}
}
