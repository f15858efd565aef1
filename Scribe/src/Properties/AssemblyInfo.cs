using System.Runtime.InteropServices;

[assembly: ComVisible(false)]
// The application's id: registered with People Near Me and used as the id of its published object.
[assembly: Guid("3f6b8c2e-7a41-4d9e-b0c5-9e2d4a6f1b37")]
