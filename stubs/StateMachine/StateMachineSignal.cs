// Stand-in for the maker's GALMEZA.CommonModels.StateMachine (not available): one entry of a
// state machine's signal file, its code (key) and status text (value).
namespace GALMEZA.CommonModels.StateMachine
{
    public record StateMachineSignal(int Key, string Value);
}
