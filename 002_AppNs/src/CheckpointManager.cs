using System;
using System.Collections.Generic;
using System.IO;
using AppNs.Ui.Canvas;

namespace AppNs
{
    /// <summary>
    /// Записывает контрольные точки общей схемы в папку реплики и находит записанные ранее.
    /// </summary>
    public class CheckpointManager
    {
        private readonly List<CheckpointInfo> _checkpoints = new List<CheckpointInfo>();

        /// <summary>
        /// Точки снимаются с документа холста view: AppInfrastructure сохраняет его GetDoc().
        /// </summary>
        public CheckpointManager(DocView view)
        {
        }

        public void AddCheckpoint(bool flag, string description)
        {
            var info = new CheckpointInfo { Dt = DateTime.Now, Description = description };
            AppInfrastructure.Instance.SaveDocForCheckpoint(info);
            _checkpoints.Add(info);
        }

        /// <summary>
        /// Контрольные точки из папки реплики, новые первыми; описания известны только для
        /// записанных в этом сеансе.
        /// </summary>
        public List<CheckpointInfo> GetCheckpoints()
        {
            var result = new List<CheckpointInfo>();
            var dir = AppInfrastructure.Instance.GetReplicaTmsPath();
            if (!Directory.Exists(dir))
            {
                return result;
            }

            foreach (var path in Directory.GetFiles(dir, Utils.GetCheckpointFileSearchPattern()))
            {
                if (Utils.ParseCheckpointFileName(Path.GetFileName(path), out var dt))
                {
                    var known = _checkpoints.FindLast(it => it.Dt.ToString("s") == dt.ToString("s"));
                    result.Add(new CheckpointInfo { Dt = dt, Description = known?.Description });
                }
            }

            result.Sort((a, b) => b.Dt.CompareTo(a.Dt));
            return result;
        }
    }
}
