namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    /// <summary>
    /// A presentation object that wraps one data-model object.
    /// </summary>
    public interface IWrapDataModelObject<T>
    {
        T DataModelItem { get; }
    }
}
