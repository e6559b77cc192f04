namespace Jaltavia.EditVoicepack.DataModel.Collections
{
    /// <summary>
    /// Handles the change of an <see cref="EventedList{T}"/>.
    /// </summary>
    public delegate void ListChangedEventHandler<T>(object sender, ListChangedEventArgs<T> e);
}
