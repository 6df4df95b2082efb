/*
 * Creates the one project the program uses, passing it the edition's add-images switch.
 */
using InSight.Project.Abstract;

namespace InSight.Project
{
    public class ProjectManager
    {
        public ProjectManager(bool enableAddImages)
        {
            CurrentProject = new Project(enableAddImages);
        }

        public IProject CurrentProject { get; }
    }
}
