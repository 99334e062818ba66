/*
 * Defines the three horizontal text alignments: left, right and center.
 */
using System.Windows.Forms;
using System.Drawing.Text;

namespace PelraRa
{
  public enum Align { Left=0,Right,Center } ;

}
