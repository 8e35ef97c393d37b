namespace FenleVo;

/// <summary>浏览方向</summary>
public enum BrowseDirection
{
    /// <summary>正向: 从父节点到子节点</summary>
    Forward = 0,
    /// <summary>逆向: 从子节点到父节点</summary>
    Inverse = 1,
    /// <summary>双向</summary>
    Both = 2,
}
