namespace MelmeRen
{
    public struct DataRecord
    {
        public int test_id;
        public string path; // path to test root directory/file
        public string name;
        public int type;
        public int status;
        public string duration;
        public string deadline;
        public string version;
        public string test_description;
        public int attempt_count;
        public string start_task_name;
    }
}
