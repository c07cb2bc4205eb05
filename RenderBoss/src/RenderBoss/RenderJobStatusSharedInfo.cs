/*
 * Pairs a job status with a flag for whether it also applies to other machines.
 */
namespace RenderBoss {
    public class RenderJobStatusSharedInfo {
        public RenderJobStatus status;
        public bool appliesToOtherMachines = false;
    }
}
