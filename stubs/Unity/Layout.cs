// Stand-in for UnityEngine.UI.GridLayoutGroup (values held, no layout).
namespace UnityEngine.UI;

public class GridLayoutGroup : EventSystems.UIBehaviour
{
    public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

    public Constraint constraint { get; set; }
    public int constraintCount { get; set; } = 2;
    public Vector2 cellSize { get; set; } = new Vector2(100, 100);
    public Vector2 spacing { get; set; }
}
