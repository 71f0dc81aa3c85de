/*
 * Numeric codes for plugin execution mode and pipeline stage.
 */
namespace TuneMultiCheckBox
{        
    public enum Mode {
        Synchronous = 0,
        Asynchronous = 1
    }

    public enum Stage {
        PreValidate = 10,
        PreOperation = 20,
        PostOperation = 40
    }
}
