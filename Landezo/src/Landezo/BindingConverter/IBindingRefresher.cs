namespace Landezo.BindingConverter
{
    /// <summary>
    /// Observer interface like, to refresh binding
    /// </summary>
    public interface IBindingRefresher
    {
        void RefreshBinding();
    }
}
