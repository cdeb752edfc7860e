using System.Windows.Forms;

namespace ElbeLio
{
}
